/*
 * Builds one VGpuDataModel per vGPU block from query text. Parse keeps three pieces of state
 * across lines: the bus id of the latest GPU header, the open vGPU model, and the name of the
 * current sub-section. A GPU header flushes the open model and leaves none open. A vGPU ID line,
 * or a UUID line when no model is open, starts a new model. Field lines fill the open model, and
 * the Encoder Stats, FBC Stats and FB Memory Usage sections decide where same-named fields go.
 * Each check ends with continue, so the order of checks settles which pattern claims a line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using log4net;
using NvidiaGPUDataCollector.Models;

namespace NvidiaGPUDataCollector.Queries.Parsers
{
    public class NvidiaVGpuParser : INvidiaSmiQueryParser
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(NvidiaVGpuParser));
        /// <summary>
        /// The invariant culture keeps "." as the decimal separator for every TryParse below,
        /// whatever the machine locale.
        /// </summary>
        private static readonly CultureInfo CultureInfo = CultureInfo.InvariantCulture;

        public List<IDataSourceMember> Parse(string response)
        {
            // Only null or empty input is caught here. Whitespace-only input passes, but every
            // line trims to empty and is skipped, so the result is an empty list either way.
            if (string.IsNullOrEmpty(response))
            {
                log.Warn("Received empty response to parse.");
                return new List<IDataSourceMember>();
            }

            var dataModels = new List<IDataSourceMember>();
            // Unlike the other parsers, the whole input isn't trimmed first; blank and
            // whitespace-only lines are dropped after each line is trimmed.
            var lines = response.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            // Bus id of the latest GPU header. It is copied into each vGPU model created after
            // that header, and is null for models that come before any header.
            string currentGpuId = null;
            VGpuDataModel currentModel = null;
            // Name of the sub-block the following field lines belong to; null outside any section.
            string currentSection = null;

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // New GPU section starts with "GPU <bus_id>"
                // z.B. "GPU 00000000:65:00.0"
                var gpuMatch = Regex.Match(line, @"^GPU\s+([0-9A-Fa-f]{8}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}\.[0-9A-Fa-f])", RegexOptions.IgnoreCase);
                // The open model is flushed and set to null, so field lines between a GPU header
                // and its first vGPU ID line are ignored.
                if (gpuMatch.Success)
                {
                    if (currentModel != null)
                    {
                        dataModels.Add(currentModel);
                        currentModel = null;
                    }
                    currentGpuId = gpuMatch.Groups[1].Value.Trim();
                    // The section is cleared so a section left over from the previous GPU doesn't
                    // route the next GPU's fields.
                    currentSection = null;
                    continue;
                }

                // Check for new vGPU block start (vGPU ID)
                // z.B. "    vGPU ID                                : 3251635717"
                var vGpuIdMatch = Regex.Match(line, @"vGPU\s+ID\s*:\s*(.+)", RegexOptions.IgnoreCase);
                // The pattern is not anchored: any line containing "vGPU ID :" starts a new model,
                // flushing the open one first.
                if (vGpuIdMatch.Success)
                {
                    if (currentModel != null)
                    {
                        dataModels.Add(currentModel);
                    }
                    // vgpu_id keeps the raw text after the colon, with no number parsing.
                    currentModel = new VGpuDataModel
                    {
                        vgpu_id = vGpuIdMatch.Groups[1].Value.Trim(),
                        gpu_id = currentGpuId,
                        // The GPU id is the full bus id
                        bus_id = currentGpuId
                    };
                    currentSection = null;
                    continue;
                }

                // If new vGPU is identified via UUID
                var vGpuUuidMatch = Regex.Match(line, @"vGPU\s+UUID\s*:\s*(.+)", RegexOptions.IgnoreCase);
                // If a UUID line comes before any vGPU ID, the UUID becomes vgpu_id of a new
                // model. A vGPU ID line after it then flushes that model and opens another, giving
                // two records. Otherwise the UUID goes to VGpuUUId and the current section is left
                // as it is.
                if (vGpuUuidMatch.Success)
                {
                    if (currentModel == null)
                    {
                        // Fallback when the UUID appears before any vGPU ID
                        currentModel = new VGpuDataModel
                        {
                            vgpu_id = vGpuUuidMatch.Groups[1].Value.Trim(),
                            gpu_id = currentGpuId,
                            bus_id = currentGpuId
                        };
                        currentSection = null;
                    }
                    else
                    {
                        currentModel.VGpuUUId = vGpuUuidMatch.Groups[1].Value.Trim();
                    }
                    continue;
                }

                // Check for sections
                if (line.StartsWith("Encoder Stats", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "Encoder Stats";
                    continue;
                }
                if (line.StartsWith("FBC Stats", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "FBC Stats";
                    continue;
                }
                if (line.StartsWith("FB Memory Usage", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "FB Memory Usage";
                    continue;
                }

                // Inside a vGPU block
                if (currentModel != null)
                {
                    // With no open model, field lines skip this block and are dropped. Name, VM
                    // and type lines are matched whatever the current section is.
                    var vGpuNameMatch = Regex.Match(line, @"vGPU\s+Name\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (vGpuNameMatch.Success)
                    {
                        currentModel.name = vGpuNameMatch.Groups[1].Value.Trim();
                        continue;
                    }

                    // The pattern allows an empty value, so "VM Name :" stores an empty string
                    // rather than leaving VMName null.
                    var vmNameMatch = Regex.Match(line, @"VM\s+Name\s*:\s*(.*)", RegexOptions.IgnoreCase);
                    if (vmNameMatch.Success)
                    {
                        currentModel.VMName = vmNameMatch.Groups[1].Value.Trim();
                        continue;
                    }

                    var vmIdMatch = Regex.Match(line, @"VM\s+ID\s*:\s*(.*)", RegexOptions.IgnoreCase);
                    if (vmIdMatch.Success)
                    {
                        currentModel.VMId = vmIdMatch.Groups[1].Value.Trim();
                        continue;
                    }

                    // Matches "vGPU Type ID", "Type ID", "vGPU Type" or "Type" before a colon. A
                    // non-integer value leaves TypeId unchanged (0 by default), but the line is
                    // still consumed.
                    var typeIdMatch = Regex.Match(line, @"(?:vGPU\s+)?Type\s+(?:ID\s*)?:\s*(.+)", RegexOptions.IgnoreCase);
                    if (typeIdMatch.Success)
                    {
                        if (int.TryParse(typeIdMatch.Groups[1].Value.Trim(), NumberStyles.Integer, CultureInfo, out var typeId))
                        {
                            currentModel.TypeId = typeId;
                        }
                        continue;
                    }

                    // Encoder Stats fields
                    if (currentSection == "Encoder Stats")
                    {
                        var activeSessionsMatch = Regex.Match(line, @"Active\s+Sessions\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (activeSessionsMatch.Success)
                        {
                            // NumberStyles.Integer takes only an optional sign, digits and
                            // surrounding white space, so "1.0" or "N/A" leaves
                            // EncoderActiveSessions null.
                            if (int.TryParse(activeSessionsMatch.Groups[1].Value.Trim(), NumberStyles.Integer, CultureInfo, out var val))
                                currentModel.EncoderActiveSessions = val;
                            continue;
                        }
                        // NumberStyles.Float accepts a sign, a decimal point, an exponent and
                        // surrounding white space, but no unit text. A rejected value leaves the
                        // property null, and the line is still consumed.
                        var avgFpsMatch = Regex.Match(line, @"Average\s+FPS\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (avgFpsMatch.Success)
                        {
                            if (double.TryParse(avgFpsMatch.Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo, out var val))
                                currentModel.EncoderAverageFPS = val;
                            continue;
                        }
                        var avgLatencyMatch = Regex.Match(line, @"Average\s+Latency\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (avgLatencyMatch.Success)
                        {
                            if (double.TryParse(avgLatencyMatch.Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo, out var val))
                                currentModel.EncoderAverageLatencyMs = val;
                            continue;
                        }
                    }

                    // FBC Stats fields
                    if (currentSection == "FBC Stats")
                    {
                        var activeSessionsMatch = Regex.Match(line, @"Active\s+Sessions\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (activeSessionsMatch.Success)
                        {
                            if (int.TryParse(activeSessionsMatch.Groups[1].Value.Trim(), NumberStyles.Integer, CultureInfo, out var val))
                                currentModel.FbcActiveSessions = val;
                            continue;
                        }
                        var avgFpsMatch = Regex.Match(line, @"Average\s+FPS\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (avgFpsMatch.Success)
                        {
                            if (double.TryParse(avgFpsMatch.Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo, out var val))
                                currentModel.FbcAverageFPS = val;
                            continue;
                        }
                        var avgLatencyMatch = Regex.Match(line, @"Average\s+Latency\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (avgLatencyMatch.Success)
                        {
                            if (double.TryParse(avgLatencyMatch.Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo, out var val))
                                currentModel.FbcAverageLatencyMs = val;
                            continue;
                        }
                    }

                    // FB Memory Usage fields
                    if (currentSection == "FB Memory Usage")
                    {
                        // These patterns are anchored to the start of the trimmed line, and " MiB"
                        // is stripped before parsing: "Total : 2048 MiB" gives "2048", then 2048.
                        var totalMatch = Regex.Match(line, @"^Total\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (totalMatch.Success)
                        {
                            var valStr = totalMatch.Groups[1].Value.Trim().Replace(" MiB", "").Trim();
                            if (double.TryParse(valStr, NumberStyles.Float, CultureInfo, out var val))
                                currentModel.FBTotalMiB = val;
                            continue;
                        }

                        var usedMatch = Regex.Match(line, @"^Used\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (usedMatch.Success)
                        {
                            var valStr = usedMatch.Groups[1].Value.Trim().Replace(" MiB", "").Trim();
                            if (double.TryParse(valStr, NumberStyles.Float, CultureInfo, out var val))
                                currentModel.FBUsedMiB = val;
                            continue;
                        }

                        var freeMatch = Regex.Match(line, @"^Free\s*:\s*(.+)", RegexOptions.IgnoreCase);
                        if (freeMatch.Success)
                        {
                            var valStr = freeMatch.Groups[1].Value.Trim().Replace(" MiB", "").Trim();
                            if (double.TryParse(valStr, NumberStyles.Float, CultureInfo, out var val))
                                currentModel.FBFreeMiB = val;
                            continue;
                        }
                    }

                    // Top-level metrics
                    var fbTotalMatch = Regex.Match(line, @"FB\s+Total\s*\(MiB\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    // Lines in a section that match none of its fields fall through to here. The
                    // "(MiB)" forms set the same FB properties as the FB Memory Usage section, so
                    // whichever line comes later wins.
                    if (fbTotalMatch.Success)
                    {
                        // A value like "4096 MiB" has its suffix removed first; with the suffix
                        // left in, TryParse would fail and FBTotalMiB would stay null.
                        if (double.TryParse(fbTotalMatch.Groups[1].Value.Trim().Replace(" MiB", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.FBTotalMiB = val;
                        continue;
                    }

                    var fbUsedMatch = Regex.Match(line, @"FB\s+Used\s*\(MiB\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (fbUsedMatch.Success)
                    {
                        if (double.TryParse(fbUsedMatch.Groups[1].Value.Trim().Replace(" MiB", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.FBUsedMiB = val;
                        continue;
                    }

                    var fbFreeMatch = Regex.Match(line, @"FB\s+Free\s*\(MiB\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (fbFreeMatch.Success)
                    {
                        if (double.TryParse(fbFreeMatch.Groups[1].Value.Trim().Replace(" MiB", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.FBFreeMiB = val;
                        continue;
                    }

                    // The "%" sign is removed before parsing, so "45 %" becomes 45. These
                    // utilization lines are read in any section.
                    var gpuUtilMatch = Regex.Match(line, @"GPU\s+Utilization\s*\(%\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (gpuUtilMatch.Success)
                    {
                        if (double.TryParse(gpuUtilMatch.Groups[1].Value.Trim().Replace("%", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.GpuUtilization = val;
                        continue;
                    }

                    var memUtilMatch = Regex.Match(line, @"Memory\s+Utilization\s*\(%\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (memUtilMatch.Success)
                    {
                        if (double.TryParse(memUtilMatch.Groups[1].Value.Trim().Replace("%", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.MemoryUtilization = val;
                        continue;
                    }

                    var encUtilMatch = Regex.Match(line, @"Encoder\s+Utilization\s*\(%\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (encUtilMatch.Success)
                    {
                        if (double.TryParse(encUtilMatch.Groups[1].Value.Trim().Replace("%", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.EncoderUtilization = val;
                        continue;
                    }

                    var decUtilMatch = Regex.Match(line, @"Decoder\s+Utilization\s*\(%\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (decUtilMatch.Success)
                    {
                        if (double.TryParse(decUtilMatch.Groups[1].Value.Trim().Replace("%", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.DecoderUtilization = val;
                        continue;
                    }

                    var jpegUtilMatch = Regex.Match(line, @"JPEG\s+Utilization\s*\(%\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (jpegUtilMatch.Success)
                    {
                        if (double.TryParse(jpegUtilMatch.Groups[1].Value.Trim().Replace("%", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.JpegUtilization = val;
                        continue;
                    }

                    var ofaUtilMatch = Regex.Match(line, @"OFA\s+Utilization\s*\(%\)\s*:\s*(.+)", RegexOptions.IgnoreCase);
                    if (ofaUtilMatch.Success)
                    {
                        if (double.TryParse(ofaUtilMatch.Groups[1].Value.Trim().Replace("%", "").Trim(), NumberStyles.Float, CultureInfo, out var val))
                            currentModel.OfaUtilization = val;
                        continue;
                    }
                }
            }

            // The last vGPU block has no following header to flush it, so it is added here.
            if (currentModel != null)
            {
                dataModels.Add(currentModel);
            }

            log.Debug($"Parsed {dataModels.Count} vGPU data entries.");
            return dataModels;
        }
    }
}
