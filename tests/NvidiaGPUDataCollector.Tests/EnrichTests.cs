/*
 * Tests the Enrich passes that copy scheduler, temperature and framebuffer data onto parsed card
 * and vGPU records. Each handler first parses a literal report with HandleResponse into one shared
 * NvidiaModelDataSource. Records are then read back from its Data map by query type and position.
 * The card CSV uses lower-case bus IDs while the other reports use upper case, so the join must
 * ignore case, and it only reaches vGPUs once the card list is stored.
 */
using System.Linq;
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries;
using NvidiaGPUDataCollector.Queries.Parsers;
using Xunit;

namespace NvidiaGPUDataCollector.Tests
{
    /// <summary>
    /// Runs the handlers over one shared NvidiaModelDataSourceHandler, as NvidiaGpuDataCollectorApi
    /// joins them.
    /// </summary>
    public class EnrichTests
    {
        /// <summary>
        /// Holds two cards with indices 0 and 3 and bus IDs ending 65 and b3. Index 3 lets a test
        /// tell a card's index column apart from its position. Fields follow the column order of
        /// ParserTests.CsvHeader.
        /// </summary>
        private const string TwoGpusCsv = ParserTests.CsvHeader + "\n"
            + "0, Tesla T4, GPU-a, 535.1, 40, 1 %, 1 %, 16384 MiB, 8192 MiB, 8192 MiB, 30 W, 70 W, 1590 MHz, 1590 MHz, 5000 MHz, 1470 MHz, P0, 00000000:65:00.0, t\n"
            + "3, Tesla T4, GPU-b, 535.1, 40, 1 %, 1 %, 16384 MiB, 8192 MiB, 8192 MiB, 30 W, 70 W, 1590 MHz, 1590 MHz, 5000 MHz, 1470 MHz, P0, 00000000:b3:00.0, t\n";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty data
        /// source.
        /// </summary>
        private readonly NvidiaModelDataSource _dataSource = new NvidiaModelDataSource();
        private readonly NvidiaGpuHandler _gpus;
        private readonly NvidiaVGpuHandler _vgpus;
        private readonly NvidiaSmiSchedulerQueryHandler _scheduler;
        private readonly NvidiaSmiQueryExtensionHandler _temperature;

        public EnrichTests()
        {
            // All four handlers wrap this one handler, so each Enrich pass sees the records the
            // others stored.
            var handler = new NvidiaModelDataSourceHandler(_dataSource);
            _gpus = new NvidiaGpuHandler(handler, new NvidiaGpuParser());
            _vgpus = new NvidiaVGpuHandler(handler, new NvidiaVGpuParser());
            _scheduler = new NvidiaSmiSchedulerQueryHandler(handler, new NvidiaSmiSchedulerParser());
            _temperature = new NvidiaSmiQueryExtensionHandler(handler, new NvidiaSmiQueryExtensionParser());
        }

        /// <summary>
        /// Returns the i-th card record in the order the rows were parsed. The vGPU helper below
        /// does the same for vGPUs.
        /// </summary>
        private GpuDataModel Gpu(int i) => (GpuDataModel)_dataSource.Data[NvidiaSmiQueryType.QueryGpu][i];

        private VGpuDataModel VGpu(int i) => (VGpuDataModel)_dataSource.Data[NvidiaSmiQueryType.QueryVGpu][i];

        [Fact]
        public void SchedulerAndTemperature_JoinBusIdsIgnoringCase_AndLeaveUnmatchedCardsAlone()
        {
            _gpus.HandleResponse(TwoGpusCsv);
            // vGPU 7 sits on card B3 and vGPU 8 on card 65, so VGpu(0) belongs to Gpu(1).
            _vgpus.HandleResponse("GPU 00000000:B3:00.0\n    vGPU ID : 7\nGPU 00000000:65:00.0\n    vGPU ID : 8\n");
            // Only card B3 has scheduler and temperature data. Card 65 and vGPU 8 must keep their
            // defaults: null policy, zero active vGPUs and null shutdown temperature.
            _scheduler.HandleResponse("GPU 00000000:B3:00.0\n    Active vGPUs : 1\n    Scheduler Policy : Equal Share\n");
            _temperature.HandleResponse("GPU 00000000:B3:00.0\n    Temperature\n        GPU Shutdown Temp : 96 C\n");

            _scheduler.Enrich();
            _temperature.Enrich();

            Assert.Equal("Equal Share", Gpu(1).scheduler_policy);
            Assert.Equal(1, Gpu(1).active_vgpus);
            Assert.Equal(96, Gpu(1).gpu_shutdown_temperature_celsius);
            Assert.Equal("Equal Share", VGpu(0).scheduler_policy);
            // The expected 3 comes from card B3's index column; its position in the list is 1.
            Assert.Equal(3, VGpu(0).gpu_index);
            Assert.Null(Gpu(0).scheduler_policy);
            Assert.Equal(0, Gpu(0).active_vgpus);
            Assert.Null(Gpu(0).gpu_shutdown_temperature_celsius);
            Assert.Null(VGpu(1).scheduler_policy);
        }

        [Fact]
        public void Enrich_WithoutTheCardList_EndsThePassEarly()
        {
            _vgpus.HandleResponse("GPU 00000000:65:00.0\n    vGPU ID : 7\n");
            _scheduler.HandleResponse("GPU 00000000:65:00.0\n    Active vGPUs : 1\n    Scheduler Policy : Best Effort\n");
            _temperature.HandleResponse("GPU 00000000:65:00.0\n    Temperature\n        GPU Shutdown Temp : 96 C\n");

            // No card records exist here, so the vGPU gets no policy even though the reports share
            // its bus ID.
            _scheduler.Enrich();
            _temperature.Enrich();

            Assert.Null(VGpu(0).scheduler_policy);
        }

        [Fact]
        public void SchedulerEnrich_WithoutTheVGpuList_StillUpdatesTheCards()
        {
            _gpus.HandleResponse(TwoGpusCsv);
            _scheduler.HandleResponse("GPU 00000000:65:00.0\n    Active vGPUs : 0\n    Scheduler Policy : Best Effort\n");

            // No vGPU records exist here, yet the cards still receive the policy.
            _scheduler.Enrich();

            Assert.Equal("Best Effort", Gpu(0).scheduler_policy);
        }

        [Fact]
        public void VGpuEnrich_GivesZeroUsageWhenTheTotalIsZero()
        {
            _vgpus.HandleResponse("GPU 00000000:65:00.0\n    vGPU ID : 7\n        FB Memory Usage\n            Total : 0 MiB\n            Used : 0 MiB\n"
                + "    vGPU ID : 8\n        FB Memory Usage\n            Total : 2048 MiB\n            Used : 512 MiB\n");

            _vgpus.Enrich();

            // A 0 MiB total yields 0 percent. 512 used of 2048 MiB yields 512 / 2048 = 25 percent.
            Assert.Equal(0, VGpu(0).FBUsagePercent);
            Assert.Equal(25, VGpu(1).FBUsagePercent);
        }
    }
}
