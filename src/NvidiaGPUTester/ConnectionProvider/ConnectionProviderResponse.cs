/*
 * Result of one connection call: a success flag, error text and an untyped output object.
 */
namespace NvidiaGPUTester.ConnectionProvider
{
    public class ConnectionProviderResponse
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public object Output { get; set; }
    }
}
