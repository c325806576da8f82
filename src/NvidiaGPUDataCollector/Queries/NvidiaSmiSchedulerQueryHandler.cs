/*
 * Declares the vGPU scheduler query. During enrichment it joins scheduler records to GPU records
 * by bus id, copying the active vGPU count and policy onto each GPU, and the policy plus the GPU's
 * index onto every vGPU on that bus.
 */
using System;
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries.Parsers;
using System.Collections.Generic;
using System.Linq;

namespace NvidiaGPUDataCollector.Queries
{
    public class NvidiaSmiSchedulerQueryHandler : NvidiaSmiQueryHandlerBase
    {
        private readonly INvidiaSmiDataSourceHandler _dataSourceHandler;
        public override NvidiaSmiQueryType QueryType => NvidiaSmiQueryType.SchedulerPolicy;
        public override string Query => "nvidia-smi vgpu -ss";

        public NvidiaSmiSchedulerQueryHandler(INvidiaSmiDataSourceHandler dataSourceHandler, INvidiaSmiQueryParser parser)
            : base(dataSourceHandler, parser)
        {
            _dataSourceHandler = dataSourceHandler;
        }

        public override void Enrich()
        {
            if (!_dataSourceHandler.DataSource.Data.TryGetValue(NvidiaSmiQueryType.SchedulerPolicy, out var schedulerRecords))
            {
                return;
            }

            // vGPU records are optional. The result is ignored, so vgpuRecords is null when none
            // were stored, and only the vGPU updates are skipped.
            _dataSourceHandler.DataSource.Data.TryGetValue(NvidiaSmiQueryType.QueryVGpu, out var vgpuRecords);

            if (!_dataSourceHandler.DataSource.Data.TryGetValue(NvidiaSmiQueryType.QueryGpu, out var gpuRecords))
            {
                return;
            }
            
            var gpuByBusId = gpuRecords
                .Select(x => (GpuDataModel)x)
                .ToDictionary(
                    gpu => gpu.bus_id,
                    x => x,
                    StringComparer.OrdinalIgnoreCase);

            // Several vGPUs can share one physical GPU, so they are grouped into a list per bus
            // id. With no vGPU records the null-conditional makes the whole chain null, and the
            // next line replaces that with an empty dictionary.
            var vGpuByBusId = vgpuRecords
                ?.Select(x => (VGpuDataModel)x)
                .GroupBy(vgpu => vgpu.bus_id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key,
                    g => g.ToList(),
                    StringComparer.OrdinalIgnoreCase);
            
            vGpuByBusId ??= new Dictionary<string, List<VGpuDataModel>>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var record in schedulerRecords)
            {
                if (record is not SchedulerPolicyDataModel scheduler)
                {
                    continue;
                }

                // A scheduler record whose bus id matches no GPU, compared ignoring case, is
                // skipped entirely, and its vGPUs are not updated either.
                if (!gpuByBusId.TryGetValue(scheduler.gpu_bus_id, out var gpu))
                {
                    continue;
                }

                gpu.active_vgpus = scheduler.active_vgpus;
                gpu.scheduler_policy = scheduler.scheduler_policy;

                if (vGpuByBusId.TryGetValue(scheduler.gpu_bus_id, out var vgpus))
                {
                    foreach (var vGpu in vgpus)
                    {
                        vGpu.scheduler_policy = scheduler.scheduler_policy;
                        vGpu.gpu_index = gpu.index;
                    }
                }
            }
        }
    }
}
