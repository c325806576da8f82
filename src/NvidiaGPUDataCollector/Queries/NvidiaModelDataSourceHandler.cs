/*
 * Adapts the model data source for handlers. Update stores each query type's parsed list under
 * that type, replacing any earlier list for that type rather than merging.
 */
using System.Collections.Generic;
using NvidiaGPUDataCollector.Models;

namespace NvidiaGPUDataCollector.Queries
{
    public class NvidiaModelDataSourceHandler : INvidiaSmiDataSourceHandler
    {
        private readonly NvidiaModelDataSource _nvidiaModelDataSource;
        public NvidiaModelDataSource DataSource => _nvidiaModelDataSource;

        public NvidiaModelDataSourceHandler(NvidiaModelDataSource nvidiaModelDataSource)
        {
            _nvidiaModelDataSource = nvidiaModelDataSource;
        }
        public void Update(List<IDataSourceMember> dataSource, NvidiaSmiQueryType type)
        {
            _nvidiaModelDataSource.Data[type] = dataSource;
        }
    }
}
