/*
 * Declares the temperature-detail query. During enrichment it copies threshold temperatures from
 * those records onto the matching GPU records of the GPU-wide query, joining them by PCI bus id.
 */
using System;
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries.Parsers;
using System.Linq;

namespace NvidiaGPUDataCollector.Queries
{
    // nvidia-smi -q -d TEMPERATURE
    public class NvidiaSmiQueryExtensionHandler : NvidiaSmiQueryHandlerBase
    {
        /// <summary>
        /// Kept here because the base class holds its reference privately, and Enrich must read the
        /// data source.
        /// </summary>
        private readonly INvidiaSmiDataSourceHandler _dataSourceHandler;
        
        public override NvidiaSmiQueryType QueryType => NvidiaSmiQueryType.Temperature;
        
        public override string Query => "nvidia-smi -q -d TEMPERATURE";
       

        public NvidiaSmiQueryExtensionHandler(INvidiaSmiDataSourceHandler dataSourceHandler, INvidiaSmiQueryParser parser)
            : base(dataSourceHandler, parser)
        {
            _dataSourceHandler = dataSourceHandler;
        }

        public override void Enrich()
        {
            // Both record sets must already be stored. If either type has no list, enrichment is
            // skipped without error.
            if (!_dataSourceHandler.DataSource.Data.TryGetValue(NvidiaSmiQueryType.Temperature, out var temperatureRecords))
            {
                return;
            }

            if (!_dataSourceHandler.DataSource.Data.TryGetValue(NvidiaSmiQueryType.QueryGpu, out var gpuRecords))
            {
                return;
            }
            
            // Every QueryGpu record is cast to GpuDataModel. Bus ids match ignoring case, so
            // "0000:3B:00.0" finds "0000:3b:00.0", and two GPUs with the same bus id make
            // ToDictionary throw.
            var gpuByBusId = gpuRecords
                .Select(x => (GpuDataModel)x)
                .ToDictionary(
                    gpu => gpu.bus_id,
                    x => x,
                    StringComparer.OrdinalIgnoreCase);

            foreach (var record in temperatureRecords)
            {
                if (record is not TemperatureDataModel temperature)
                {
                    continue;
                }

                if (!gpuByBusId.TryGetValue(temperature.gpu_id, out var gpu))
                {
                    continue;
                }

                // Only thresholds present on the temperature record overwrite the GPU fields. A
                // null leaves the GPU's existing value.
                if (temperature.gpu_max_operating_temperature_celsius.HasValue)
                {
                    gpu.gpu_max_operating_temperature_celsius = temperature.gpu_max_operating_temperature_celsius.Value;
                }

                if (temperature.gpu_slowdown_temperature_celsius.HasValue)
                {
                    gpu.gpu_slowdown_temperature_celsius = temperature.gpu_slowdown_temperature_celsius.Value;
                }

                if (temperature.gpu_shutdown_temperature_celsius.HasValue)
                {
                    gpu.gpu_shutdown_temperature_celsius = temperature.gpu_shutdown_temperature_celsius.Value;
                }

                if (temperature.gpu_target_temperature_celsius.HasValue)
                {
                    gpu.gpu_target_temperature_celsius = temperature.gpu_target_temperature_celsius.Value;
                }
            }
        }
    }
}
