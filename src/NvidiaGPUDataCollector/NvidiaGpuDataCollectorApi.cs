/*
 * Wires one collection pipeline for a single host: an SSH connection provider, a model data
 * source, an adapter that writes parsed records into it, and four query handlers sharing that
 * adapter. CollectAsync runs the pipeline and turns any exception into a failed response, so the
 * response carries either the data source or the error message, plus timing. ValidateConnection
 * only probes the connection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries;
using NvidiaGPUDataCollector.Queries.Parsers;
using NvidiaGPUTester.ConnectionProvider;

namespace NvidiaGPUDataCollector
{
    public class NvidiaGpuDataCollectorApi
    {
        private readonly NvidiaDataCollectorService _collectorService;
        private readonly IDataSource _dataSource;
        private readonly ConnectionSettings _settings;

        public string Host => _settings.Host;

        public NvidiaGpuDataCollectorApi(ConnectionSettings settings)
        {
            _settings = settings;

            var connectionProvider = new SSHConnectionProvider(_settings.Host, _settings.Port, _settings.Username, _settings.Password, _settings.HostKeyFingerprint);
            _dataSource = new NvidiaModelDataSource();
            // The cast always succeeds because _dataSource was just assigned an
            // NvidiaModelDataSource. The adapter and the API therefore share one instance, so what
            // the handlers store is what CollectAsync returns.
            var dataSourceHandler = new NvidiaModelDataSourceHandler((NvidiaModelDataSource)_dataSource);

            // List order is command order. The scheduler handler still sees vGPU records because
            // enrichment runs after all commands.
            var handlers = new List<INvidiaSmiQueryHandler>
            {
                new NvidiaGpuHandler(dataSourceHandler, new NvidiaGpuParser()),
                new NvidiaSmiSchedulerQueryHandler(dataSourceHandler, new NvidiaSmiSchedulerParser()),
                new NvidiaVGpuHandler(dataSourceHandler, new NvidiaVGpuParser()),
                new NvidiaSmiQueryExtensionHandler(dataSourceHandler, new NvidiaSmiQueryExtensionParser()),
            };
            
            _collectorService = new NvidiaDataCollectorService(connectionProvider, handlers);
        }

        public async Task<NvidiaGpuDataCollectorResponse> CollectAsync()
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var response = new NvidiaGpuDataCollectorResponse { IsSuccess = true, Timestamp = DateTime.UtcNow};

            try
            {
                await _collectorService.CollectAsync();
                // The same instance is returned on every call, so a query type whose list is not
                // replaced in this run keeps its earlier records.
                response.Data = _dataSource;
                return response;
            }
            catch (Exception e)
            {
                log.Error(e);
                response.IsSuccess = false;
                response.ErrorMessage = e.Message;
                return response;
            }
            finally
            {
                // This sets Duration on the same response object already chosen for return, so
                // callers see the elapsed time on both success and failure.
                stopwatch.Stop();
                response.Duration = stopwatch.Elapsed;
            }
        }

        /// <summary>
        /// Uses its own provider only to test that a connection can be made, then disconnects it. Any
        /// exception is logged and reported as false instead of being thrown.
        /// </summary>
        public async Task<bool> ValidateConnection()
        {
            try
            {
                var connectionProvider = new SSHConnectionProvider(_settings.Host, _settings.Port, _settings.Username, _settings.Password, _settings.HostKeyFingerprint);
                var response = await connectionProvider.Connect();
                if (response.IsSuccess)
                {
                    await connectionProvider.Disconnect();
                }

                return response.IsSuccess;
            }
            catch (Exception ex)
            {
                log.Error("Failed to validate connection: " + ex.Message);
                return false;
            }
        }
        
        private static readonly ILog log = LogManager.GetLogger("NvidiaGpuDataCollectorApi");
    }
}
