/*
 * Connects once, runs each query handler's command over that connection, then lets each handler
 * enrich the collected data, and disconnects afterwards. A failed connect throws with the
 * provider's message. A failed command is only logged, so the remaining commands still run.
 */
using log4net;
using NvidiaGPUTester.ConnectionProvider;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries;

public class NvidiaDataCollectorService
{
    private readonly IConnectionProvider _connectionProvider;
    private readonly List<INvidiaSmiQueryHandler> _queryHandlers;
    
    public NvidiaDataCollectorService(IConnectionProvider connectionProvider, List<INvidiaSmiQueryHandler> queryHandlers)
    {
        _connectionProvider = connectionProvider;
        _queryHandlers = queryHandlers;
    }

    public async Task CollectAsync()
    {
        var connectionResult = await _connectionProvider.Connect();

        if (!connectionResult.IsSuccess)
        {
            throw new Exception(connectionResult.ErrorMessage);
        }

        try
        {
            foreach (var handler in _queryHandlers)
            { 
                var response = await _connectionProvider.ExecuteCommand(handler);
                if (!response.IsSuccess)
                {
                    log.Error("Failed to execute command: " + handler.GetType().Name + ". Error: " + response.ErrorMessage);
                }
            }
        
            // Enrichment starts only after every command has run, so a handler can read records
            // stored by handlers later in the list.
            foreach (var handler in _queryHandlers)
            { 
                handler.Enrich();
            }
        }
        finally
        {
            // This runs even when a command or Enrich throws. A failed Connect never reaches this
            // point.
            await _connectionProvider.Disconnect();
        }
    }
    
    private static readonly ILog log = LogManager.GetLogger("NvidiaDataCollectorService");
}
