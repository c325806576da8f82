using NvidiaGPUDataCollector.Queries;
using System.Collections.Generic;
namespace NvidiaGPUDataCollector.Models
{
    /// <summary>
    /// Obecnie bazuję tutaj nie tyle na źródłach danych co po prostu komendzie którą uruchomiłem
    /// W rzeczywistości jedno źródło może mieć wiele zapytań i Ich tutaj nie widać
    /// </summary>
    public interface IDataSource
    {
        /// <summary>
        /// Keyed by the query that produced the output. Each list holds the members parsed from
        /// that query's text.
        /// </summary>
        Dictionary<NvidiaSmiQueryType, List<IDataSourceMember>> Data { get; }
    }
}
