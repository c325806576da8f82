/*
 * Unit tests for the four parsers. Each parser is fed a literal report string, and the test checks
 * the typed records that Parse returns. The tests pin down how each format is split into records,
 * how units and N/A are handled, and which lines are read or skipped. EnrichTests also uses
 * CsvHeader to build its card CSV.
 */
using System;
using System.Linq;
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries.Parsers;
using Xunit;

namespace NvidiaGPUDataCollector.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// The CSV card parser treats the first line as a header and skips it, so tests prepend
        /// this row.
        /// </summary>
        internal const string CsvHeader = "index, name, uuid, driver_version, temperature.gpu, utilization.gpu [%], utilization.memory [%], memory.total [MiB], memory.free [MiB], memory.used [MiB], power.draw [W], power.limit [W], clocks.current.graphics [MHz], clocks.current.sm [MHz], clocks.current.memory [MHz], clocks.current.video [MHz], pstate, pci.bus_id, timestamp";

        [Fact]
        public void GpuParser_SkipsHeader_ReadsCrlf_StripsUnits_AndGivesNullForNa()
        {
            // CRLF line ends must be accepted. The first row checks unit stripping: "45 %" becomes
            // 45, "16384 MiB" becomes 16384 and "31.5 W" becomes 31.5. The second row has N/A in
            // several numeric columns.
            var csv = CsvHeader + "\r\n"
                + "0, Tesla T4, GPU-a, 535.1, 40, 45 %, 7 %, 16384 MiB, 10240 MiB, 6144 MiB, 31.5 W, 70.00 W, 1590 MHz, 1590 MHz, 5000 MHz, 1470 MHz, P0, 00000000:65:00.0, 2026/12/13 10:00:00.123\r\n"
                + "1, Tesla T4, GPU-b, 535.1, N/A, N/A, 0 %, 16384 MiB, 16384 MiB, 0 MiB, N/A, 70.00 W, N/A, 300 MHz, 405 MHz, 540 MHz, P8, 00000000:B3:00.0, 2026/12/13 10:00:00.125\r\n";

            var gpus = new NvidiaGpuParser().Parse(csv).Cast<GpuDataModel>().ToList();

            Assert.Equal(2, gpus.Count);
            Assert.Equal(45, gpus[0].utilization_gpu);
            Assert.Equal(16384UL, gpus[0].memory_total);
            Assert.Equal(31.5, gpus[0].power_draw);
            Assert.Equal(1590, gpus[0].clocks_gr);
            // Each N/A metric becomes null rather than zero, while the other columns in the same
            // row still parse.
            Assert.Null(gpus[1].temperature_gpu);
            Assert.Null(gpus[1].utilization_gpu);
            Assert.Null(gpus[1].power_draw);
            Assert.Null(gpus[1].clocks_gr);
            Assert.Equal(1, gpus[1].index);
            Assert.Equal("00000000:B3:00.0", gpus[1].bus_id);
            // The timestamp column is kept as raw text.
            Assert.Equal("2026/12/13 10:00:00.125", gpus[1].timestamp);
        }

        [Fact]
        public void GpuParser_NonNumericIndex_FailsTheParse()
        {
            // Unlike the metric columns, a non-numeric index throws FormatException and fails the
            // whole parse instead of giving null.
            Assert.Throws<FormatException>(() => new NvidiaGpuParser().Parse(CsvHeader + "\nN/A, Tesla T4\n"));
        }

        [Fact]
        public void VGpuParser_GpuHeaderClosesOpenRecord_AndFbFieldsAreReadOnlyInTheirSection()
        {
            // A GPU line sets the bus ID for the vGPUs that follow, and each vGPU ID line opens a
            // record. FB sizes are read only inside the FB Memory Usage section, so the Total of
            // 999 before it and the Used of 7 under Encoder Stats must be ignored.
            var report = string.Join("\n",
                "GPU 00000000:65:00.0",
                "    vGPU ID                     : 11",
                "        vGPU Name               : GRID T4-4Q",
                "        Total                   : 999 MiB",
                "        FB Memory Usage",
                "            Total               : 4096 MiB",
                "            Used                : 1024 MiB",
                "        Encoder Stats",
                "            Used                : 7 MiB",
                "GPU 00000000:B3:00.0",
                "        vGPU Name               : not a vGPU of the first card",
                "    vGPU ID                     : 21",
                "        vGPU Type               : 232");

            var vgpus = new NvidiaVGpuParser().Parse(report).Cast<VGpuDataModel>().ToList();

            Assert.Equal(new[] { "11", "21" }, vgpus.Select(v => v.vgpu_id));
            Assert.Equal("GRID T4-4Q", vgpus[0].name);
            Assert.Equal("00000000:65:00.0", vgpus[0].bus_id);
            Assert.Equal(4096, vgpus[0].FBTotalMiB);
            Assert.Equal(1024, vgpus[0].FBUsedMiB);
            // The name line after the second GPU header comes before any vGPU ID. It is dropped
            // rather than attached to vGPU 11 or 21.
            Assert.Null(vgpus[1].name);
            // gpu_id takes the bus ID from the GPU header above the record.
            Assert.Equal("00000000:B3:00.0", vgpus[1].gpu_id);
            // The vGPU Type line is parsed into the integer TypeId.
            Assert.Equal(232, vgpus[1].TypeId);
        }

        [Fact]
        public void SchedulerParser_MissingActiveVGpusCount_GivesZero()
        {
            // The second card has no Active vGPUs line, so its count must be 0 and must not carry
            // over the first card's 2.
            var report = "GPU 00000000:65:00.0\r\n    Active vGPUs : 2\r\n    Scheduler Policy : Best Effort\r\n"
                + "GPU 00000000:B3:00.0\r\n    Scheduler Policy : Equal Share\r\n";

            var rows = new NvidiaSmiSchedulerParser().Parse(report).Cast<SchedulerPolicyDataModel>().ToList();

            Assert.Equal(2, rows[0].active_vgpus);
            Assert.Equal("00000000:B3:00.0", rows[1].gpu_bus_id);
            Assert.Equal("Equal Share", rows[1].scheduler_policy);
            Assert.Equal(0, rows[1].active_vgpus);
        }

        [Fact]
        public void TemperatureParser_ReadsLimitsOnlyAfterTemperatureHeading()
        {
            // The Max Operating line comes before the Temperature heading, and the second card's
            // Slowdown line has no heading at all, so both are ignored. Each GPU header still
            // opens a record, which gives two records.
            var report = string.Join("\n",
                "GPU 00000000:65:00.0",
                "    GPU Max Operating Temp      : 70 C",
                "    Temperature",
                "        GPU Shutdown Temp       : 96 C",
                "        GPU Target Temperature  : N/A",
                "GPU 00000000:B3:00.0",
                "    GPU Slowdown Temp           : 93 C");

            var limits = new NvidiaSmiQueryExtensionParser().Parse(report).Cast<TemperatureDataModel>().ToList();

            Assert.Equal(2, limits.Count);
            Assert.Null(limits[0].gpu_max_operating_temperature_celsius);
            Assert.Equal(96, limits[0].gpu_shutdown_temperature_celsius);
            // N/A under the heading yields null, just as a missing limit does.
            Assert.Null(limits[0].gpu_target_temperature_celsius);
            Assert.Null(limits[1].gpu_slowdown_temperature_celsius);
        }
    }
}
