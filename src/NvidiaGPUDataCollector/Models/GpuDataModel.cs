/*
 * Flat record of one GPU's readings that can sit in the lists of NvidiaModelDataSource.Data
 * through IDataSourceMember. Its last four properties share names with TemperatureDataModel, and
 * active_vgpus and scheduler_policy share names with SchedulerPolicyDataModel.
 */
namespace NvidiaGPUDataCollector.Models
{
    public class GpuDataModel : IDataSourceMember
    {
        public int index { get; set; }
        public string name { get; set; }
        public string uuid { get; set; }
        public string driver_version { get; set; }
        /// <summary>
        /// Nullable readings stay null when unset, so a missing value stays distinct from a real 0.
        /// index and active_vgpus are not nullable and default to 0 instead.
        /// </summary>
        public double? temperature_gpu { get; set; }
        public double? utilization_gpu { get; set; }
        public double? utilization_memory { get; set; }
        public ulong? memory_total { get; set; }
        public ulong? memory_free { get; set; }
        public ulong? memory_used { get; set; }
        public double? power_draw { get; set; }
        public double? power_limit { get; set; }
        public int? clocks_gr { get; set; }
        public int? clocks_sm { get; set; }
        public int? clocks_mem { get; set; }
        public int? clocks_video { get; set; }
        public string pstate { get; set; }
        public string bus_id { get; set; }
        public string timestamp { get; set; }
        public int active_vgpus { get; set; }
        public string scheduler_policy { get; set; }
        public double? gpu_max_operating_temperature_celsius { get; set; }
        public double? gpu_slowdown_temperature_celsius { get; set; }
        public double? gpu_shutdown_temperature_celsius { get; set; }
        public double? gpu_target_temperature_celsius { get; set; }
    }
}
