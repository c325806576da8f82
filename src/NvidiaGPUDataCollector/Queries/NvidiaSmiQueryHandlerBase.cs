/*
 * Shared pipeline for nvidia-smi query handlers. A subclass supplies the command text and type
 * key, and HandleResponse parses the output with the injected parser and stores the result under
 * that key. Enrich does nothing unless overridden.
 */
using log4net;
using NvidiaGPUDataCollector.Models;
using NvidiaGPUDataCollector.Queries.Parsers;
using System.Collections.Generic;
using System.Linq;

namespace NvidiaGPUDataCollector.Queries
{
    public abstract class NvidiaSmiQueryHandlerBase : INvidiaSmiQueryHandler
    {
        protected static readonly ILog log = LogManager.GetLogger("NvidiaSmiQueryHandlerBase");
        
        private readonly INvidiaSmiDataSourceHandler _nvidiaSmiDataSourceHandler;
        private readonly INvidiaSmiQueryParser _parser;
        public abstract NvidiaSmiQueryType QueryType { get; }
        
        public abstract string Query { get; }

        
        protected NvidiaSmiQueryHandlerBase(INvidiaSmiDataSourceHandler nvidiaSmiDataSourceHandler, INvidiaSmiQueryParser parser)
        {
            _nvidiaSmiDataSourceHandler = nvidiaSmiDataSourceHandler;
            _parser = parser;
        }

        public virtual List<IDataSourceMember> HandleResponse(string response)
        {
            // A blank response returns an empty list without calling Update, so any list stored
            // earlier for this type stays in place.
            if (string.IsNullOrWhiteSpace(response))
            {
                log.Error("Received empty response from nvidia-smi query.");
                return new List<IDataSourceMember>();
            }

            log.Debug($"Handling Response of type:{QueryType}");
            
            var parsedResult = _parser.Parse(response);
            _nvidiaSmiDataSourceHandler.Update(parsedResult, QueryType);
            
            log.Debug($"Updated GpuQueryData in model data source for query type: {QueryType}.");
            log.Debug($"Finished handling response of type: {QueryType}.");

            return parsedResult;
        }

        public virtual void Enrich()
        {
            
        }
    }
}
