/*
 * Contract for a content-type indexing job that returns a single Response.
 */
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Services
{
    public interface IContentTypeIndexingJobService
    {
        /// <summary>
        /// The token defaults to none, so callers may omit it.
        /// </summary>
        Response Start(CancellationToken cancellationToken = default);
    }
}
