/*
 * Names each nvidia-smi query as an enum value and holds the shell command string that runs it.
 */
namespace NvidiaGPUDataCollector.Queries
{
    public enum NvidiaSmiQueryType
    {
        QueryGpu = 0,
        QueryVGpu = 1,
        SchedulerPolicy = 2,
        Temperature = 3,
    }

    public static class NvidiaSmiQueries
    {
        /// <summary>
        /// Prints a header row and then one CSV line per GPU, with the fields in the order listed
        /// here, since noheader is not given.
        /// </summary>
        public const string NvidiaSmiQueryGpu = "nvidia-smi --query-gpu=index,name,uuid,driver_version,temperature.gpu,utilization.gpu,utilization.memory,memory.total,memory.free,memory.used,power.draw,power.limit,clocks.gr,clocks.sm,clocks.mem,clocks.video,pstate,pci.bus_id,timestamp --format=csv";
        public const string NvidiaSmiQueryVGpu = "nvidia-smi vgpu -q";
        public const string NvidiaSmiQuerySchedulerPolicy = "nvidia-smi vgpu -ss";
        public const string NvidiaSmiQueryTemperature = "nvidia-smi -q -d TEMPERATURE";
    }
}
