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
        /// <summary>
        /// The host key's SHA256 fingerprint as ssh-keygen -l prints it ("SHA256:..."). Only a host
        /// with this key is trusted.
        /// </summary>
        public string HostKeyFingerprint { get; set; }
    }
}
