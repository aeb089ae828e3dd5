/*
 * Declares indexing job operations: start a job, index content links, send results for a job id,
 * poll its status and fetch journals by id.
 */
using EPiServer.Core;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Models.Internal;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Services.Internal;

public interface IContentIndexingJobService
{
    Task<IEnumerable<Response>> Start(CancellationToken cancellationToken = default);

    Task<ValueResponse<int>> SendIndexingJobResult(Id jobId, IEnumerable<Response> results, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a retry count, a check interval and a sleep time on failure, and unlike the other
    /// methods it requires a cancellation token.
    /// </summary>
    Task<ValueResponse<IndexingJobStatusModel>> GetStatusAsync(Id jobId, int numberOfRetry, TimeSpan intervalCheck, TimeSpan sleepOnFailure, CancellationToken cancellationToken);

    Task<IEnumerable<Response>> Index(IEnumerable<ContentReference> contentLinks, CancellationToken cancellationToken = default);

    Task<ValueResponse<IEnumerable<IndexingJournalModel>>> GetJournalsAsync(IEnumerable<string> journalIds, CancellationToken cancellationToken = default);
}
