/*
 * Declares an async connection that opens, closes, reports whether it is open and runs a query
 * handler's command, each returning a ConnectionProviderResponse.
 */
using NvidiaGPUDataCollector.Queries;
using System.Threading.Tasks;

namespace NvidiaGPUTester.ConnectionProvider
{
    public interface IConnectionProvider
    {
        bool IsConnected { get; }
        Task<ConnectionProviderResponse> Connect();
        Task<ConnectionProviderResponse> Disconnect();
        Task<ConnectionProviderResponse> ExecuteCommand(INvidiaSmiQueryHandler commandHandler);
    }
}
