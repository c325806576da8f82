/*
 * Record that NvidiaSmiSchedulerParser builds for each GPU block: bus id, active vGPU count and
 * scheduler policy.
 */
namespace NvidiaGPUDataCollector.Models
{
    public class SchedulerPolicyDataModel : IDataSourceMember
    {
        public string gpu_bus_id { get; set; }
        public int active_vgpus { get; set; }
        public string scheduler_policy { get; set; }
    }
}
