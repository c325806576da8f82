using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries;
using NvidiaGPUDataCollector.Queries.Parsers;
using NvidiaGPUTester.ConnectionProvider;
using Xunit;

namespace NvidiaGPUDataCollector.Tests
{
    /// <summary>
    /// One test a job, through NvidiaGpuDataCollectorApi against the stand-in GPU host that
    /// stubs/start-ssh-host starts with the reports in stubs/nvidia-smi-data.
    /// </summary>
    public class JobTests
    {
        // Written by stubs/start-ssh-host, as ssh-keygen -l prints it.
        private static readonly string HostKeyFingerprint = File.ReadAllText("/tmp/nvsmi-ssh-host/host-key-fingerprint").Trim();

        /// <summary>
        /// A null fingerprint falls back to the one read from the file. Only a caller that passes a
        /// value can cause a host-key mismatch.
        /// </summary>
        private static NvidiaGpuDataCollectorApi Api(string password = "nvsmi-pass", int port = 2222, string fingerprint = null)
        {
            return new NvidiaGpuDataCollectorApi(new ConnectionSettings { Host = "127.0.0.1", Port = port, Username = "nvsmi", Password = password, HostKeyFingerprint = fingerprint ?? HostKeyFingerprint });
        }

        /// <summary>
        /// Counts established TCP connections on this machine whose remote port is 2222.
        /// Connections from any process are counted, not only this test's.
        /// </summary>
        private static int OpenConnectionsToTheHost()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port == 2222 && c.State == TcpState.Established);
        }

        /// <summary>
        /// Runs a full collection and fails the test with the error message if it is unsuccessful.
        /// Otherwise it returns one query type's records, cast to T, in stored order.
        /// </summary>
        private static async Task<T[]> Collect<T>(NvidiaSmiQueryType type)
        {
            var response = await Api().CollectAsync();
            Assert.True(response.IsSuccess, response.ErrorMessage);
            return response.Data.Data[type].Cast<T>().ToArray();
        }

        [Fact]
        public async Task CollectAsync_GivesTheGpuMetrics()
        {
            var gpus = await Collect<GpuDataModel>(NvidiaSmiQueryType.QueryGpu);

            // Cards come back in report order, and bus IDs keep the report's upper case.
            Assert.Equal(new[] { "00000000:65:00.0", "00000000:B3:00.0" }, gpus.Select(g => g.bus_id));
            Assert.Equal(23, gpus[0].utilization_gpu);
            Assert.Equal(15360UL, gpus[0].memory_total);
            Assert.Equal(31.25, gpus[0].power_draw);
            Assert.Equal(405, gpus[1].clocks_mem);
            // The parser turns N/A into null, as ParserTests checks, so this card's power draw is
            // null rather than zero.
            Assert.Null(gpus[1].power_draw);
        }

        [Fact]
        public async Task CollectAsync_GivesTheVGpusWithTheirFbUsage()
        {
            var vgpus = await Collect<VGpuDataModel>(NvidiaSmiQueryType.QueryVGpu);

            Assert.Equal(new[] { "3251634213", "3251634214", "3251634301" }, vgpus.Select(v => v.vgpu_id));
            Assert.Equal("00000000:B3:00.0", vgpus[2].bus_id);
            Assert.Equal(4096, vgpus[0].FBTotalMiB);
            Assert.Equal(3072, vgpus[0].FBFreeMiB);
            // Each percentage is used over total framebuffer. The first vGPU has 4096 MiB total
            // and 3072 free, so 1024 is used, which is 25 percent.
            Assert.Equal(new double?[] { 25, 50, 25 }, vgpus.Select(v => v.FBUsagePercent));
        }

        [Fact]
        public async Task CollectAsync_JoinsTheSchedulerPolicy()
        {
            var response = await Api().CollectAsync();
            var gpus = response.Data.Data[NvidiaSmiQueryType.QueryGpu].Cast<GpuDataModel>().ToArray();
            var vgpus = response.Data.Data[NvidiaSmiQueryType.QueryVGpu].Cast<VGpuDataModel>().ToArray();

            Assert.Equal(new[] { "Best Effort", "Equal Share" }, gpus.Select(g => g.scheduler_policy));
            Assert.Equal(new[] { 2, 1 }, gpus.Select(g => g.active_vgpus));
            Assert.Equal(new[] { "Best Effort", "Best Effort", "Equal Share" }, vgpus.Select(v => v.scheduler_policy));
            // gpu_index is the card's index. The first two vGPUs are on card 0, matching its two
            // active vGPUs, and the third is on card 1.
            Assert.Equal(new[] { 0, 0, 1 }, vgpus.Select(v => v.gpu_index));
        }

        [Fact]
        public async Task CollectAsync_JoinsTheTemperatureLimits()
        {
            var gpus = await Collect<GpuDataModel>(NvidiaSmiQueryType.QueryGpu);

            Assert.Equal(85, gpus[0].gpu_max_operating_temperature_celsius);
            Assert.Equal(83, gpus[0].gpu_target_temperature_celsius);
            Assert.Equal(93, gpus[1].gpu_slowdown_temperature_celsius);
            Assert.Equal(96, gpus[1].gpu_shutdown_temperature_celsius);
            Assert.Null(gpus[1].gpu_target_temperature_celsius);
        }

        [Fact]
        public async Task CollectAsync_ReportsAFailedConnection()
        {
            var wrongPassword = await Api("wrong-pass").CollectAsync();
            var nothingListening = await Api(port: 2223).CollectAsync();
            // Three separate failures: a wrong password, a port with no listener, and a
            // fingerprint that does not match the host's key.
            var otherHostKey = await Api(fingerprint: "SHA256:ohD8VZEXGWo6Ez8GSEJQ9WpafgLFsOfLOtGGQCQo6Og").CollectAsync();

            Assert.False(wrongPassword.IsSuccess);
            Assert.StartsWith("Authentication failed", wrongPassword.ErrorMessage);
            Assert.Null(wrongPassword.Data);
            // A failed result still carries a timestamp and a positive duration, but Data stays
            // null.
            Assert.True(wrongPassword.Duration > TimeSpan.Zero);
            Assert.NotEqual(default, wrongPassword.Timestamp);
            Assert.False(nothingListening.IsSuccess);
            Assert.NotEmpty(nothingListening.ErrorMessage);
            Assert.False(otherHostKey.IsSuccess);
        }

        /// <summary>
        /// Only Enrich is overridden, so the failure comes from the enrich stage of a collection.
        /// </summary>
        private class EnrichFailsHandler : NvidiaGpuHandler
        {
            public EnrichFailsHandler() : base(new NvidiaModelDataSourceHandler(new NvidiaModelDataSource()), new NvidiaGpuParser())
            {
            }

            public override void Enrich() => throw new InvalidOperationException("Enrich failed");
        }

        [Fact]
        public async Task CollectAsync_DisconnectsWhenAnEnrichPassThrows()
        {
            var provider = new SSHConnectionProvider("127.0.0.1", 2222, "nvsmi", "nvsmi-pass", HostKeyFingerprint);
            var service = new NvidiaDataCollectorService(provider, new List<INvidiaSmiQueryHandler> { new EnrichFailsHandler() });

            // The exception escapes CollectAsync instead of becoming a failed result, yet the
            // provider must end up disconnected.
            await Assert.ThrowsAsync<InvalidOperationException>(service.CollectAsync);
            Assert.False(provider.IsConnected);
        }

        [Fact]
        public async Task ValidateConnection_TellsWhetherTheLoginWorks()
        {
            Assert.True(await Api().ValidateConnection());
            // Zero open connections straight after a successful check shows that the check
            // disconnects. This holds only if nothing else is connected to port 2222.
            Assert.Equal(0, OpenConnectionsToTheHost());
            Assert.False(await Api("wrong-pass").ValidateConnection());
        }

        [Fact]
        public void Constructor_RejectsAnEmptyPassword()
        {
            // The empty password is refused while the API is being constructed, so no login is
            // attempted.
            Assert.Throws<ArgumentException>(() => Api(""));
        }
    }
}
