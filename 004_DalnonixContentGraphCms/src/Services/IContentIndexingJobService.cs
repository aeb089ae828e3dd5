/*
 * Contract for starting a content indexing job and reporting its outcome. SendIndexingJobResult
 * takes the same Response type that Start yields and returns a string asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalnonix.ContentGraph.Core.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Services
{
    public interface IContentIndexingJobService
    {
        IEnumerable<Response> Start();

        Task<string> SendIndexingJobResult(IEnumerable<Response> results);
    }
}
