/*
 * Declares a handler that owns an NvidiaModelDataSource and updates it from a member list tagged
 * with its query type.
 */
using System.Collections.Generic;

using NvidiaGPUDataCollector.Models;

namespace NvidiaGPUDataCollector.Queries
{
    public interface INvidiaSmiDataSourceHandler
    {
        NvidiaModelDataSource DataSource { get; }
        void Update(List<IDataSourceMember> dataSource, NvidiaSmiQueryType type);
    }
}
