/*
 * Declares a handler that pairs a query type with its command text, turns raw command output into
 * data-source members, and offers an Enrich step.
 */
using NvidiaGPUDataCollector.Models;
using System.Collections.Generic;

namespace NvidiaGPUDataCollector.Queries
{
    public interface INvidiaSmiQueryHandler
    {
        NvidiaSmiQueryType QueryType { get; }
        string Query { get; }
        List<IDataSourceMember> HandleResponse(string response);
        void Enrich();
    }
}
