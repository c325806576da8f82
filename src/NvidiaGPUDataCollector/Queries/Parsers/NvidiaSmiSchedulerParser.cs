/*
 * Builds one SchedulerPolicyDataModel per GPU block from query text. Any trimmed line starting
 * with "GPU " closes the current model and opens the next one. Active vGPUs and Scheduler Policy
 * lines fill the open model, and the last model is added after the loop.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;
using NvidiaGPUDataCollector.Models;

namespace NvidiaGPUDataCollector.Queries.Parsers
{
    public class NvidiaSmiSchedulerParser : INvidiaSmiQueryParser
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(NvidiaSmiSchedulerParser));

        public List<IDataSourceMember> Parse(string input)
        {
            var models = new List<IDataSourceMember>();

            if (string.IsNullOrWhiteSpace(input))
            {
                log.Warn("Received empty input for scheduler policy parsing.");
                return models;
            }

            var lines = input.Trim().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            SchedulerPolicyDataModel currentModel = null;

            foreach (var rawLine in lines)
            {
                string line = rawLine.Trim();

                // Unlike the temperature and vGPU parsers, there is no bus id format check here,
                // so whatever follows "GPU" becomes gpu_bus_id.
                if (line.StartsWith("GPU ", StringComparison.OrdinalIgnoreCase))
                {
                    // Save the previous model if it exists
                    if (currentModel != null)
                    {
                        models.Add(currentModel);
                    }

                    // Extract the GPU bus ID.
                    var gpuIdMatch = Regex.Match(line, @"GPU\s+(.+)", RegexOptions.IgnoreCase);
                    if (gpuIdMatch.Success)
                    {
                        currentModel = new SchedulerPolicyDataModel
                        {
                            gpu_bus_id = gpuIdMatch.Groups[1].Value.Trim()
                        };
                    }
                }
                else if (line.StartsWith("Active vGPUs", StringComparison.OrdinalIgnoreCase))
                {
                    // Lines before the first GPU header are dropped because no model is open yet.
                    if (currentModel != null)
                    {
                        // Only digits right after the colon count. "Active vGPUs : 2" sets 2,
                        // while a non-numeric value leaves active_vgpus at 0.
                        var match = Regex.Match(line, @":\s*(\d+)");
                        if (match.Success && int.TryParse(match.Groups[1].Value, out int count))
                        {
                            currentModel.active_vgpus = count;
                        }
                    }
                }
                else if (line.StartsWith("Scheduler Policy", StringComparison.OrdinalIgnoreCase))
                {
                    if (currentModel != null)
                    {
                        // Everything after the first colon is kept, trimmed, as the policy text.
                        var match = Regex.Match(line, @":\s*(.+)");
                        if (match.Success)
                        {
                            currentModel.scheduler_policy = match.Groups[1].Value.Trim();
                        }
                    }
                }
            }

            // Add the last model
            if (currentModel != null)
            {
                // Flush the final block, which no later header closes.
                models.Add(currentModel);
            }

            log.Debug($"Parsed {models.Count} scheduler policy data entries.");
            return models;
        }
    }
}
