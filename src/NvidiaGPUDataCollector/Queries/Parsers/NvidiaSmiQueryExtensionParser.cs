/*
 * Turns query text into one TemperatureDataModel per GPU block. Parse walks the lines as a small
 * state machine. A "GPU <bus id>" header closes the previous model and opens a new one, and a
 * "Temperature" line arms a flag for that GPU. While the flag is armed, the four threshold lines
 * are read through ParseTemperatureValue. A model joins the result only when the next header
 * arrives or the input ends, so every GPU header yields one entry even if it has no readings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using log4net;
using NvidiaGPUDataCollector.Models;

namespace NvidiaGPUDataCollector.Queries.Parsers
{
    public class NvidiaSmiQueryExtensionParser : INvidiaSmiQueryParser
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(NvidiaSmiQueryExtensionParser));
        /// <summary>
        /// The invariant culture makes "85.5" parse with a dot as the decimal separator on any
        /// machine locale.
        /// </summary>
        private static readonly CultureInfo CultureInfo = CultureInfo.InvariantCulture;

        public List<IDataSourceMember> Parse(string input)
        {
            var temperatureDataModels = new List<IDataSourceMember>();

            // Null, empty or whitespace-only input returns an empty list, not null.
            if (string.IsNullOrWhiteSpace(input))
            {
                log.Warn("Received empty input for temperature parsing.");
                return temperatureDataModels;
            }

            // Splitting on both \n and \r with RemoveEmptyEntries means CRLF endings leave no
            // blank entries between lines.
            var lines = input.Trim().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            TemperatureDataModel currentTempModel = null;
            bool isInTemperatureSection = false;

            foreach (var rawLine in lines)
            {
                string line = rawLine.Trim();

                // New GPU section starts with "GPU <bus_id>"
                // z.B. "GPU 00000000:65:00.0"
                var gpuMatch = Regex.Match(line, @"^GPU\s+([0-9A-Fa-f]{8}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}\.[0-9A-Fa-f])", RegexOptions.IgnoreCase);
                // The header needs a full bus id (8 hex digits, colon, 2 hex, colon, 2 hex, dot, 1
                // hex). Lines such as "GPU Max Operating Temp" inside a block therefore never open
                // a new GPU.
                if (gpuMatch.Success)
                {
                    // Save the previous model if it exists
                    if (currentTempModel != null)
                    {
                        temperatureDataModels.Add(currentTempModel);
                    }

                    currentTempModel = new TemperatureDataModel
                    {
                        gpu_id = gpuMatch.Groups[1].Value.Trim()
                    };
                    // Without this reset, the previous GPU's Temperature flag would carry over and
                    // its threshold lines would be read into the new model.
                    isInTemperatureSection = false; // Reset for new GPU
                    continue;
                }

                // Check for start of the Temperature section
                if (line.Equals("Temperature", StringComparison.OrdinalIgnoreCase))
                {
                    // A Temperature heading before any GPU header is ignored, since there is no
                    // model to fill.
                    if (currentTempModel != null)
                    {
                        isInTemperatureSection = true;
                    }
                    continue;
                }

                // If we are currently parsing a temperature section, look for temperature values
                if (isInTemperatureSection && currentTempModel != null)
                {
                    // The flag stays set until the next GPU header, so a matching line anywhere
                    // later in the same block is read too. A value ParseTemperatureValue can't
                    // read leaves the property null.
                    if (line.StartsWith("GPU Max Operating Temp", StringComparison.OrdinalIgnoreCase))
                    {
                        var tempValue = ParseTemperatureValue(line);
                        if (tempValue.HasValue)
                        {
                            currentTempModel.gpu_max_operating_temperature_celsius = tempValue.Value;
                        }
                    }
                    else if (line.StartsWith("GPU Slowdown Temp", StringComparison.OrdinalIgnoreCase))
                    {
                        var tempValue = ParseTemperatureValue(line);
                        if (tempValue.HasValue)
                        {
                            currentTempModel.gpu_slowdown_temperature_celsius = tempValue.Value;
                        }
                    }
                    else if (line.StartsWith("GPU Shutdown Temp", StringComparison.OrdinalIgnoreCase))
                    {
                        var tempValue = ParseTemperatureValue(line);
                        if (tempValue.HasValue)
                        {
                            currentTempModel.gpu_shutdown_temperature_celsius = tempValue.Value;
                        }
                    }
                    else if (line.StartsWith("GPU Target Temperature", StringComparison.OrdinalIgnoreCase))
                    {
                        var tempValue = ParseTemperatureValue(line);
                        if (tempValue.HasValue)
                        {
                            currentTempModel.gpu_target_temperature_celsius = tempValue.Value;
                        }
                    }
                }
            }

            // Add the last model
            if (currentTempModel != null)
            {
                // Inside the loop only a following header flushes a model, so the last GPU is
                // added here.
                temperatureDataModels.Add(currentTempModel);
            }

            log.Debug($"Parsed {temperatureDataModels.Count} temperature data entries.");
            return temperatureDataModels;
        }

        /// <summary>
        /// Takes the text after the first colon and returns null when there is no colon or the
        /// value is N/A. Otherwise it parses the first run of digits and dots: "GPU Max Operating
        /// Temp : 85 C" gives "85 C", then "85", then 85.0.
        /// </summary>
        private double? ParseTemperatureValue(string line)
        {
            // z.B. "    GPU Max Operating Temp                  : 85 C"
            var match = Regex.Match(line, @":\s*(.+)");
            if (!match.Success) return null;

            var valueStr = match.Groups[1].Value.Trim();
            if (valueStr.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return null;

            // Extract numeric part
            var tempMatch = Regex.Match(valueStr, @"([\d.]+)");
            if (tempMatch.Success && double.TryParse(tempMatch.Groups[1].Value, NumberStyles.Any, CultureInfo, out var val))
            {
                return val;
            }

            return null;
        }
    }
}
