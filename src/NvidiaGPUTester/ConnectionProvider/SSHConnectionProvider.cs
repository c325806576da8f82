/*
 * Opens, uses and closes one SSH session, wrapping SSH.NET's blocking calls in tasks. Connect
 * builds a fresh SshClient that logs in with one password through password or keyboard-interactive
 * authentication, pins the host key to a configured SHA256 fingerprint, and races the connection
 * against a 15-second delay. IsConnected is the shared state: Connect sets it, Disconnect clears
 * it, and ExecuteCommand refuses to run unless it is true, so Connect must succeed first. Errors
 * from the SSH work come back in a ConnectionProviderResponse instead of propagating.
 */
using log4net;
using NvidiaGPUDataCollector.Queries;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Threading.Tasks;

namespace NvidiaGPUTester.ConnectionProvider
{
    public class SSHConnectionProvider : IConnectionProvider
    {
        private static readonly ILog log = LogManager.GetLogger("SshConnectionProvider");

        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        /// <summary>
        /// Compared with "SHA256:" plus the received key's SHA256 fingerprint, so the stored value
        /// must carry that prefix to ever match.
        /// </summary>
        private readonly string _hostKeyFingerprint;
        /// <summary>
        /// Replaced on every Connect, set to null after a connect timeout, and disposed but kept by
        /// Disconnect.
        /// </summary>
        private SshClient _client;
        /// <summary>
        /// Holds the outcome of the last Connect or Disconnect, not the live session state.
        /// </summary>
        public bool IsConnected { get; private set; }

        public SSHConnectionProvider(string host, int port, string username, string password, string hostKeyFingerprint)
        {
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Host, username or password is empty.");
            }

            _host = host;
            _port = port;
            _username = username;
            _password = password;
            _hostKeyFingerprint = hostKeyFingerprint;
        }

        public async Task<ConnectionProviderResponse> Connect()
        {
            log.Info($"Connecting to {_host}:{_port} with user {_username}");
            var response = new ConnectionProviderResponse();
            try
            {
                // If already connected, disconnect first to avoid conflicts
                if (IsConnected)
                {
                    log.Info("Already connected, disconnecting first.");
                    // Ends the old session before the new client is built; the old client object
                    // itself is disposed further down.
                    _client.Disconnect();
                }

                log.Debug("Creating SSH client.");
                var passwordAuth = new PasswordAuthenticationMethod(_username, _password);

                // Handle keyboard-interactive authentication with password
                var keyboardAuth = new KeyboardInteractiveAuthenticationMethod(_username);
                // Answers every server prompt with the same password, so a server that allows only
                // keyboard-interactive login still accepts these credentials.
                keyboardAuth.AuthenticationPrompt += (sender, e) =>
                {
                    foreach (var prompt in e.Prompts)
                    {
                        prompt.Response = _password;
                    }
                };

                var connectionInfo = new ConnectionInfo(_host, _port, _username, passwordAuth, keyboardAuth);

                _client?.Dispose();
                _client = new SshClient(connectionInfo);
                // Trusts the host key only when the prefixed fingerprint equals the stored one; a
                // mismatch or a null stored value rejects the key, and the resulting connect error
                // lands in the catch blocks below.
                _client.HostKeyReceived += (sender, e) => e.CanTrust = "SHA256:" + e.FingerPrintSHA256 == _hostKeyFingerprint;

                // Connect with a 15-second timeout
                using (var cts = new System.Threading.CancellationTokenSource())
                {
                    // SshClient.Connect blocks, so it runs on the thread pool where it can be
                    // raced against the delay.
                    var connectTask = Task.Run(() => _client.Connect());
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(15), cts.Token);

                    var completed = await Task.WhenAny(connectTask, timeoutTask);

                    // On timeout the background connect keeps running; the client is disposed
                    // under it and the field cleared, so the next Connect starts from nothing.
                    if (completed == timeoutTask)
                    {
                        log.Error($"Connection timeout after 15 seconds to {_host}:{_port}");
                        cts.Cancel();
                        try
                        {
                            _client?.Dispose();
                        }
                        catch (Exception disposeEx)
                        {
                            log.Debug($"Error disposing client during timeout: {disposeEx.Message}");
                        }
                        _client = null;

                        // Prevent unobserved task exception by observing connectTask's exception
                        _ = connectTask.ContinueWith(t =>
                        {
                            if (t.IsFaulted)
                            {
                                log.Debug($"Connection task faulted after timeout cancellation: {t.Exception?.GetBaseException()?.Message}");
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);

                        IsConnected = false;
                        response.ErrorMessage = "Connection timeout after 15 seconds";
                        response.IsSuccess = false;
                        return response;
                    }

                    // Awaiting the finished task rethrows any exception from the connect into the
                    // catch blocks below.
                    await connectTask;
                }

                log.Info("Connected to ESXi host.");
                // A connect that returned without an exception is checked again against the
                // client's own state before the flag is set.
                if (_client.IsConnected)
                {
                    log.Info("SSH connection established.");
                    IsConnected = true;
                    response.IsSuccess = true;
                }
                else
                {
                    log.Error("Failed to establish SSH connection.");
                    response.ErrorMessage = "Connection to ESXi failed.";
                    response.IsSuccess = false;
                }

                return response;
            }
            catch (SshAuthenticationException authEx)
            {
                log.Error($"Authentication failed: {authEx.Message}");
                IsConnected = false;
                response.ErrorMessage = $"Authentication failed: {authEx.Message}";
                response.IsSuccess = false;
                return response;
            }
            catch (SshOperationTimeoutException opEx)
            {
                log.Error($"Connection timed out: {opEx.Message}");
                IsConnected = false;
                response.ErrorMessage = $"Connection timed out: {opEx.Message}";
                response.IsSuccess = false;
                return response;
            }
            catch (Exception ex)
            {
                log.Error($"Error: {ex.Message}");
                IsConnected = false;
                response.ErrorMessage = $"Error: {ex.Message}";
                response.IsSuccess = false;
                return response;
            }
        }

        /// <summary>
        /// Not guarded by IsConnected; whatever the disconnect does, finally disposes the client
        /// and clears the flag.
        /// </summary>
        public async Task<ConnectionProviderResponse> Disconnect()
        {
            log.Info("Disconnecting from SSH client.");
            var response = new ConnectionProviderResponse();

            try
            {
                await Task.Run(() => _client.Disconnect());
                response.IsSuccess = true;
            }
            catch (Exception ex)
            {
                log.Error($"Error disconnecting: {ex.Message}");
                response.IsSuccess = false;
                response.ErrorMessage = $"Error: {ex.Message}";
            }
            finally
            {
                _client?.Dispose();
                IsConnected = false;
            }

            return response;
        }

        /// <summary>
        /// Runs the handler's query text as a remote command and hands the output to the handler;
        /// the response carries only success or an error message, not the output.
        /// </summary>
        public async Task<ConnectionProviderResponse> ExecuteCommand(INvidiaSmiQueryHandler commandHandler)
        {
            log.Info($"Executing command: {commandHandler.QueryType}");
            var response = new ConnectionProviderResponse();
            // Checks the flag, not the client, so nothing runs until a Connect has succeeded.
            if (!IsConnected)
            {
                log.Warn("Not connected to the server.");
                response.ErrorMessage = "Not connected to the server.";
                response.IsSuccess = false;
                return response;
            }

            try
            {
                using (var cmd = _client.CreateCommand(commandHandler.Query))
                {
                    // Execute blocks until the remote command ends and returns its standard output
                    // as text.
                    var result = await Task.Run(() => cmd.Execute());
                    log.Debug($"Command result: {result}");
                    // An exception thrown while the handler parses the output is caught below as
                    // well and reported as an error fetching data.
                    commandHandler.HandleResponse(result);
                    log.Info("Command executed successfully.");
                    response.IsSuccess = true;
                    return response;
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error executing command: {ex.Message}");
                response.ErrorMessage = $"Error fetching data: {ex.Message}";
                response.IsSuccess = false;
                return response;
            }
        }
    }
}
