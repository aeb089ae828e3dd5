/*
 * Implements the content service client by forwarding every call to an inner client, and passes a
 * header hook to the calls that accept one. The hook reads the shared sync context at the moment
 * each request is built. Only while a job run is in progress does it tag the request with the
 * current indexing job id, so the service can attribute sync traffic to a job. Purge, source
 * check, extract, language close and query calls are forwarded without the hook and are never
 * tagged.
 */
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.ContentGraph.Cms.NetCore.Job;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    internal class FindClientInternal : IClient
    {
        private readonly IClientInternal _clientInternal;
        private readonly IGraphSyncContextAccessor _graphSyncContextAccessor;

        /// <summary>
        /// Resolves the context accessor from the global service locator, so this overload works
        /// only after the service container has been set up; the other constructor takes the
        /// accessor directly.
        /// </summary>
        internal FindClientInternal(IClientInternal clientInternal)
            : this(clientInternal, ServiceLocator.Current.GetRequiredService<IGraphSyncContextAccessor>())
        {
        }

        /// <summary>
        /// Stores both collaborators; the accessor is not read until a request is built.
        /// </summary>
        internal FindClientInternal(IClientInternal clientInternal, IGraphSyncContextAccessor syncContextAccessor)
        {
            _clientInternal = clientInternal;
            _graphSyncContextAccessor = syncContextAccessor;
        }

        public async Task<ValueResponse<StreamResponse>> StreamAsync(StreamOperation operation, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.StreamAsync(operation, AddHeaders, cancellationToken);
        }

        public async Task<ValueResponse<StreamResponse>> StreamAsync(IEnumerable<StreamOperation> operations, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.StreamAsync(operations, AddHeaders, cancellationToken);
        }

        public async Task<Response> SendContentTypeAsync(string contentTypes, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.SendContentTypeAsync(contentTypes, AddHeaders, cancellationToken);
        }

        public async Task<Response> SendContentTypeToNewDeploymentAsync(string contentTypes, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.SendContentTypeToNewDeploymentAsync(contentTypes, AddHeaders, cancellationToken);
        }

        /// <summary>
        /// No header hook is passed here, so purges are not tagged with a job id even during a job
        /// run.
        /// </summary>
        public async Task<Response> PurgeContentTypeAndDataAsync(string source, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.PurgeContentTypeAndDataAsync(source, cancellationToken);
        }

        public async Task<bool> CheckExistingSourceAsync(string source, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.CheckExistingSourceAsync(source, cancellationToken);
        }

        public Task SendLoggingAsync(Logging logging, CancellationToken cancellationToken = default)
        {
            return _clientInternal.SendLoggingAsync(logging, AddHeaders, cancellationToken);
        }

        public async Task<ValueResponse<Extract>> ExtractAsync(Stream stream, TimeSpan? cache = null, CancellationToken cancellationToken = default)
        {
            // The cast to the callback type picks which inner overload the null binds to; no job
            // header hook is passed.
            return await _clientInternal.ExtractAsync(stream, cache, (Action<StreamContent>)null, cancellationToken);
        }

        public async Task<Response> CloseIndexByLanguageAsync(string languageId, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.CloseIndexByLanguageAsync(languageId, cancellationToken);
        }

        public async Task<ValueResponse<string>> GetJournalDataAsync(string journalId, CancellationToken cancellationToken = default)
        {
            // Journal lookups made during a job run carry the job id, like document and stream
            // sends.
            return await _clientInternal.GetJournalDataAsync(journalId, AddHeaders, cancellationToken);
        }

        public async Task<ValueResponse<string>> PushIndexingJobResult(IndexingJobResultModel indexingJobResult, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.PushIndexingJobResult(indexingJobResult, AddHeaders, cancellationToken);
        }

        public async Task<ValueResponse<IndexingJobResultModel>> GetIndexingJobResult(Id indexingJobId, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.GetIndexingJobResult(indexingJobId, AddHeaders, cancellationToken);
        }

        public async Task<ValueResponse<IndexingJobStatusModel>> GetIndexingJobStatusAsync(Id indexingJobId, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.GetIndexingJobStatusAsync(indexingJobId, AddHeaders, cancellationToken);
        }

        public async Task<Response> SendDocAsync(string id, string languageRouting, string docContent, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.SendDocAsync(id, languageRouting, docContent, AddHeaders, cancellationToken);
        }

        public async Task<Response> SendDocAsync(string id, string version, string languageRouting, string docContent, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.SendDocAsync(id, version, languageRouting, docContent, AddHeaders, cancellationToken);
        }

        public async Task<Response> PurgeContentDataAsync(string source, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.PurgeContentDataAsync(source, cancellationToken);
        }

        /// <summary>
        /// Queries go out with only the caller's custom headers; the job id hook is never applied
        /// to them.
        /// </summary>
        public async Task<string> QueryAsync(string query, object variables, Dictionary<string, string> customHeaders = null, CancellationToken cancellationToken = default)
        {
            return await _clientInternal.QueryAsync(query, variables, customHeaders, cancellationToken);
        }

        public string Query(string query, object variables, Dictionary<string, string> customHeaders = null, CancellationToken cancellationToken = default)
        {
            return _clientInternal.Query(query, variables, customHeaders, cancellationToken);
        }

        public string Query(string query, object variables, Dictionary<string, string> customHeaders = null, Dictionary<string, string> queryStringParams = null, CancellationToken cancellationToken = default)
        {
            return _clientInternal.Query(query, variables, customHeaders, queryStringParams, cancellationToken);
        }

        /// <summary>
        /// Header hook handed to the inner client. It runs per request, so the context is read at
        /// send time rather than when this client was built.
        /// </summary>
        private void AddHeaders(HttpRequestMessage request)
        {
            // The lifted negation yields null when there is no context, and the null-coalescing
            // turns that into true. A missing context and a context outside a job run both leave
            // the request untouched; only IsInJobRun true reaches the header.
            if (!_graphSyncContextAccessor.Context?.IsInJobRun ?? true)
            {
                return;
            }
            // Context was checked just above, so this stamps the request with the id of the
            // indexing job currently running.
            request.Headers.Add("og-job-id", _graphSyncContextAccessor.Context?.IndexingJobId);
        }
    }
}
