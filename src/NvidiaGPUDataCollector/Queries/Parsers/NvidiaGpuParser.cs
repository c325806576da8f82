/*
 * Turns the CSV output of the GPU-wide query into one GpuDataModel per GPU. Parse splits the text
 * into non-empty lines, drops the header line, and hands each remaining line to ParseLine.
 * ParseLine reads columns by position and strips unit suffixes before converting. Every column
 * except the index becomes empty or null when it is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using NvidiaGPUDataCollector.Models;

namespace NvidiaGPUDataCollector.Queries.Parsers
{
    public class NvidiaGpuParser : INvidiaSmiQueryParser
    {
        private static readonly ILog log = LogManager.GetLogger("NvidiaGpuParser");

        public List<IDataSourceMember> Parse(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                log.Warn("Received empty response to parse.");
                return new List<IDataSourceMember>();
            }

            // Splitting on both '\n' and '\r' with empty entries removed leaves no blank lines
            // from CRLF output. A header-only or whitespace-only response gives an empty list.
            var items = response
                .Trim()
                .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1)
                .Select(ParseLine)
                .ToList();

            log.Debug($"Parsed {items.Count} GPU data entries.");
            return items;
        }

        public IDataSourceMember ParseLine(string input)
        {
            var values = input.Split(',');
            var gpuDataModel = new GpuDataModel();

            // The index is the one strict field. int.Parse throws on a blank or non-numeric cell,
            // so one bad line fails the whole Parse call.
            gpuDataModel.index = int.Parse(GetCell(values, 0));
            gpuDataModel.name = GetCell(values, 1);
            gpuDataModel.uuid = GetCell(values, 2);
            gpuDataModel.driver_version = GetCell(values, 3);
            gpuDataModel.temperature_gpu = TryParseDouble(GetCell(values, 4));
            // Example: " 35 %" is trimmed to "35 %", the '%' is removed to give "35 ", and
            // NumberStyles.Float accepts the trailing space, giving 35.0.
            gpuDataModel.utilization_gpu = TryParseDouble(GetCell(values, 5).Replace("%", string.Empty));
            gpuDataModel.utilization_memory = TryParseDouble(GetCell(values, 6).Replace("%", string.Empty));
            gpuDataModel.memory_total = TryParseUInt64(GetCell(values, 7).Replace(" MiB", string.Empty));
            gpuDataModel.memory_free = TryParseUInt64(GetCell(values, 8).Replace(" MiB", string.Empty));
            gpuDataModel.memory_used = TryParseUInt64(GetCell(values, 9).Replace(" MiB", string.Empty));
            gpuDataModel.power_draw = TryParseDouble(GetCell(values, 10).Replace(" W", string.Empty));
            gpuDataModel.power_limit = TryParseDouble(GetCell(values, 11).Replace(" W", string.Empty));
            gpuDataModel.clocks_gr = TryParseInt32(GetCell(values, 12).Replace(" MHz", string.Empty));
            gpuDataModel.clocks_sm = TryParseInt32(GetCell(values, 13).Replace(" MHz", string.Empty));
            gpuDataModel.clocks_mem = TryParseInt32(GetCell(values, 14).Replace(" MHz", string.Empty));
            gpuDataModel.clocks_video = TryParseInt32(GetCell(values, 15).Replace(" MHz", string.Empty));
            gpuDataModel.pstate = GetCell(values, 16);
            gpuDataModel.bus_id = GetCell(values, 17);
            gpuDataModel.timestamp = GetCell(values, 18);
            return gpuDataModel;
        }
        
        /// <summary>
        /// An out-of-range index gives an empty string, so a short line leaves its later fields
        /// empty or null instead of throwing.
        /// </summary>
        private static string GetCell(string[] values, int index)
        {
            if (index < 0 || index >= values.Length)
            {
                return string.Empty;
            }

            return values[index].Trim();
        }

        /// <summary>
        /// Blank text and "N/A" in any case give null, as does any text the invariant culture
        /// cannot read. Using the invariant culture means "75.50" parses as 75.5 whatever the
        /// machine's locale.
        /// </summary>
        private static double? TryParseDouble(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }

        private static int? TryParseInt32(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }

        /// <summary>
        /// A negative value such as "-1" fails ulong.TryParse and also becomes null.
        /// </summary>
        private static ulong? TryParseUInt64(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return ulong.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }
    }
}
