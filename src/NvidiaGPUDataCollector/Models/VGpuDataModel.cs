/*
 * Record that NvidiaVGpuParser builds for each vGPU block. gpu_id and bus_id both get the bus id
 * of the enclosing GPU header. vgpu_id gets the vGPU ID text, or the UUID when a UUID line opens
 * the block. Each nullable metric stays null when its line is missing or its value doesn't parse.
 */
namespace NvidiaGPUDataCollector.Models
{
    public class VGpuDataModel : IDataSourceMember
    {
        public string vgpu_id { get; set; }
        public string gpu_id { get; set; }
        public int gpu_index { get; set; }
        public string bus_id { get; set; }
        public string name { get; set; }
        public string scheduler_policy { get; set; }
        public int? EncoderActiveSessions { get; set; }
        public double? EncoderAverageFPS { get; set; }
        public double? EncoderAverageLatencyMs { get; set; }
        public int? FbcActiveSessions { get; set; }
        public double? FbcAverageFPS { get; set; }
        public double? FbcAverageLatencyMs { get; set; }
        /// <summary>
        /// Sizes are in MiB, and a " MiB" suffix is stripped before parsing.
        /// </summary>
        public double? FBTotalMiB { get; set; }
        public double? FBUsedMiB { get; set; }
        public double? FBFreeMiB { get; set; }
        /// <summary>
        /// Set by NvidiaVGpuHandler.Enrich; no parser sets it.
        /// </summary>
        public double? FBUsagePercent { get; set; }
        public string VGpuUUId { get; set; }
        public string VMName { get; set; }
        public string VMId { get; set; }
        /// <summary>
        /// Stays 0 when no type line with an integer value is read.
        /// </summary>
        public int TypeId { get; set; }
        public double? GpuUtilization { get; set; }
        public double? MemoryUtilization { get; set; }
        public double? EncoderUtilization { get; set; }
        public double? DecoderUtilization { get; set; }
        public double? JpegUtilization { get; set; }
        public double? OfaUtilization { get; set; }
    }
}
