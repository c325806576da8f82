/*
 * Record that NvidiaSmiQueryExtensionParser builds for each GPU block. Each threshold stays null
 * when its line is missing, reads N/A or holds no number.
 */
namespace NvidiaGPUDataCollector.Models
{
    public class TemperatureDataModel : IDataSourceMember
    {
        public string gpu_id { get; set; }
        public double? gpu_max_operating_temperature_celsius { get; set; }
        public double? gpu_slowdown_temperature_celsius { get; set; }
        public double? gpu_shutdown_temperature_celsius { get; set; }
        public double? gpu_target_temperature_celsius { get; set; }
    }
}
