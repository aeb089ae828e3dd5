/*
 * Start returns its responses synchronously, and SendIndexingJobResult takes those responses and
 * asynchronously returns a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.Query.Synchronizer.Services
{
    public interface IContentIndexingJobService
    {
        IEnumerable<Response> Start();
        Task<string> SendIndexingJobResult(IEnumerable<Response> results);
    }
}
