/*
 * Declares the vGPU query. During enrichment it derives each vGPU's framebuffer usage percent from
 * its used and total MiB.
 */
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries.Parsers;

namespace NvidiaGPUDataCollector.Queries
{
    public class NvidiaVGpuHandler : NvidiaSmiQueryHandlerBase
    {
        private readonly INvidiaSmiDataSourceHandler _dataSourceHandler;
        public override NvidiaSmiQueryType QueryType => NvidiaSmiQueryType.QueryVGpu;
        public override string Query => "nvidia-smi vgpu -q";

        public NvidiaVGpuHandler(INvidiaSmiDataSourceHandler nvidiaSmiDataSourceHandler, INvidiaSmiQueryParser parser) 
            : base(nvidiaSmiDataSourceHandler, parser)
        {
            _dataSourceHandler = nvidiaSmiDataSourceHandler;
        }

        public override void Enrich()
        {
            if (!_dataSourceHandler.DataSource.Data.TryGetValue(NvidiaSmiQueryType.QueryVGpu, out var vGpuRecords))
            {
                return;
            }

            foreach (var record in vGpuRecords)
            {
                if (record is not VGpuDataModel vGpu)
                {
                    continue;
                }

                // The percentage is used divided by total, then times 100. A total not above zero
                // sets 0 instead. Records that are not VGpuDataModel are skipped.
                if (vGpu.FBTotalMiB > 0)
                {
                    vGpu.FBUsagePercent = vGpu.FBUsedMiB / vGpu.FBTotalMiB * 100;
                }
                else
                {
                    vGpu.FBUsagePercent = 0;
                }
            }
        }
    }
}
