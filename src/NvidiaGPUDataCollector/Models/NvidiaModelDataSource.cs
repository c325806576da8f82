/*
 * Groups parsed records by query type. The get-only dictionary is created once, so callers can add
 * entries but cannot replace it.
 */
using System.Collections.Generic;
using NvidiaGPUDataCollector.Queries;

namespace NvidiaGPUDataCollector.Models
{
    public class NvidiaModelDataSource : IDataSource
    {
        public Dictionary<NvidiaSmiQueryType, List<IDataSourceMember>> Data { get; } = new Dictionary<NvidiaSmiQueryType, List<IDataSourceMember>>();
    }
}
