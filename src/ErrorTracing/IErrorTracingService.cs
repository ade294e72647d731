/*
 * Declares an error-tracing client that lists applications and writes or retrieves ErrorLog
 * entries; every member takes an optional ErrorTracingOptions argument that defaults to null.
 */
using EvreTix.Core.Common.Options;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvreTix.Core.Common.ErrorTracing
{
    public interface IErrorTracingService
    {
        bool IsActive(ErrorTracingOptions opt = null);
        Task<List<Application>> GetApplications(ErrorTracingOptions options = null);
        Task<ErrorLog> WriteLog(ErrorLog log, ErrorTracingOptions options = null);
        /// <summary>
        /// Looks up logs by a tracking id and returns them as a list.
        /// </summary>
        Task<List<ErrorLog>> RetrieveLog(string trackingId, ErrorTracingOptions options = null);
    }
}
