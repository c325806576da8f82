namespace NvidiaGPUDataCollector.Models
{
    /// <summary>
    /// One parsed record stored in an IDataSource under the query type it came from.
    /// </summary>
    public interface IDataSourceMember
    {
    }
}
