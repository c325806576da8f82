/*
 * Declares the GPU-wide CSV query and its record type. Parsing and storage come from the base
 * class, and enrichment stays the base no-op.
 */
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries.Parsers;

namespace NvidiaGPUDataCollector.Queries
{
    public class NvidiaGpuHandler : NvidiaSmiQueryHandlerBase
    {
        public override NvidiaSmiQueryType QueryType => NvidiaSmiQueryType.QueryGpu;
        /// <summary>
        /// NvidiaGpuParser reads these 19 fields by position, 0 to 18, so any change here must be
        /// matched there.
        /// </summary>
        public override string Query => "nvidia-smi --query-gpu=index,name,uuid,driver_version,temperature.gpu,utilization.gpu,utilization.memory,memory.total,memory.free,memory.used,power.draw,power.limit,clocks.gr,clocks.sm,clocks.mem,clocks.video,pstate,pci.bus_id,timestamp --format=csv";

        public NvidiaGpuHandler(INvidiaSmiDataSourceHandler nvidiaSmiDataSourceHandler, INvidiaSmiQueryParser parser) 
            : base(nvidiaSmiDataSourceHandler, parser)
        {
        }
    }
}
