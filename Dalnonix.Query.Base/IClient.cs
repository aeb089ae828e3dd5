/*
 * The calls of the service client that the module makes through its interface.
 */
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Models.Internal;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base
{
    /// <summary>
    /// Every member takes an optional cancellation token, and every member but Query, the blocking
    /// form of QueryAsync with the same parameters, returns a task.
    /// </summary>
    public interface IClient
    {
        Task<Response> SendContentTypeAsync(string contentTypes, CancellationToken cancellationToken = default);
        Task<Response> SendContentTypeToNewDeploymentAsync(string contentTypes, CancellationToken cancellationToken = default);
        /// <summary>
        /// Both source calls fall back to the source named "default" when the caller passes none.
        /// </summary>
        Task<bool> CheckExistingSourceAsync(string source = "default", CancellationToken cancellationToken = default);
        Task<Response> PurgeContentTypeAndDataAsync(string source = "default", CancellationToken cancellationToken = default);
        Task<Response> SendDocAsync(SendDocOptions options, CancellationToken cancellationToken = default);
        /// <summary>
        /// customHeaders and queryStringParams may be left null, while query and variables have no
        /// default and must be given.
        /// </summary>
        Task<string> QueryAsync(string query, object variables, Dictionary<string, string> customHeaders = null, Dictionary<string, string> queryStringParams = null, CancellationToken cancellationToken = default);
        string Query(string query, object variables, Dictionary<string, string> customHeaders = null, Dictionary<string, string> queryStringParams = null, CancellationToken cancellationToken = default);
        Task<ValueResponse<Extract>> ExtractAsync(Stream stream, TimeSpan? cache = null, CancellationToken cancellationToken = default);
        Task<ValueResponse<string>> GetJournalDataAsync(string journalId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Despite lacking the Async suffix, this and GetIndexingJobResult return tasks and must be
        /// awaited like the other members.
        /// </summary>
        Task<ValueResponse<string>> PushIndexingJobResult(IndexingJobResultModel indexingJobResult, CancellationToken cancellationToken = default);
        /// <summary>
        /// Indexing job result and status are looked up by an Id, while journal data takes a plain
        /// string id.
        /// </summary>
        Task<ValueResponse<IndexingJobResultModel>> GetIndexingJobResult(Id indexingJobId, CancellationToken cancellationToken = default);
        Task<ValueResponse<IndexingJobStatusModel>> GetIndexingJobStatusAsync(Id indexingJobId, CancellationToken cancellationToken = default);
        Task<Response> CloseIndexByLanguageAsync(string languageId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Only a bare Task comes back, so no Response reports how the log entry fared.
        /// </summary>
        Task SendLoggingAsync(Logging logging, CancellationToken cancellationToken = default);
        /// <summary>
        /// One operation or a sequence of them; both overloads give a StreamResponse wrapped in a
        /// ValueResponse.
        /// </summary>
        Task<ValueResponse<StreamResponse>> StreamAsync(StreamOperation operation, CancellationToken cancellationToken = default);
        Task<ValueResponse<StreamResponse>> StreamAsync(IEnumerable<StreamOperation> operations, CancellationToken cancellationToken = default);
    }
}
