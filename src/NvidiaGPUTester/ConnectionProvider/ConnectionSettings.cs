namespace NvidiaGPUTester.ConnectionProvider
{
    /// <summary>
    /// Settings for opening a remote connection with a password login.
    /// </summary>
    public class ConnectionSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
