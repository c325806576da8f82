/*
 * Command-line example that builds one collector API from five positional arguments, prints the
 * connection check, runs one collection, then prints the result's status fields and each record as
 * JSON, grouped by query type. It returns 2 for bad arguments and 1 when the settings are refused.
 * It returns 0 after any completed collection, including a failed one, because only IsSuccess
 * reports that failure.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using NvidiaGPUDataCollector;
using NvidiaGPUTester.ConnectionProvider;

namespace CollectGpuData
{
    /// <summary>
    /// Logs in to one GPU host, then prints the connection check and every collected record.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The port is args[1]. A non-numeric port is treated like too few arguments, and
            // arguments past the fifth are ignored.
            if (args.Length < 5 || !int.TryParse(args[1], out var port))
            {
                Console.Error.WriteLine("usage: CollectGpuData HOST PORT USER PASSWORD HOST_KEY_FINGERPRINT");
                return 2;
            }

            NvidiaGpuDataCollectorApi api;
            try
            {
                // The constructor throws ArgumentException for settings it refuses, such as an
                // empty password as JobTests shows, and that case exits with 1.
                api = new NvidiaGpuDataCollectorApi(new ConnectionSettings { Host = args[0], Port = port, Username = args[2], Password = args[3], HostKeyFingerprint = args[4] });
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            // The check's result is only printed. A false result does not stop the collection.
            Console.WriteLine($"ValidateConnection: {await api.ValidateConnection()}");

            var result = await api.CollectAsync();
            Console.WriteLine($"IsSuccess: {result.IsSuccess}");
            Console.WriteLine($"ErrorMessage: {result.ErrorMessage}");
            Console.WriteLine($"Timestamp: {result.Timestamp:O}");
            Console.WriteLine($"Duration: {result.Duration}");
            // A failed collection leaves Data null, so only the status lines are printed.
            if (result.Data == null)
            {
                return 0;
            }

            foreach (var entry in result.Data.Data)
            {
                Console.WriteLine($"{entry.Key}:");
                foreach (var record in entry.Value)
                {
                    // Serializing with the runtime type prints the concrete model's properties.
                    // IDataSourceMember declares none, so serializing as the declared type would
                    // print an empty object.
                    Console.WriteLine("  " + JsonSerializer.Serialize(record, record.GetType()));
                }
            }

            return 0;
        }
    }
}
