/*
 * Runs a full content synchronization to the query service and tracks the resulting job. Start
 * takes each distinct content root from the index targets and expands it to all its descendants.
 * Each batch goes through Index, which turns every reference into its versions in the used
 * languages and hands them to the content indexer; site definitions are indexed last.
 * SendIndexingJobResult collects journal ids from the successful responses and pushes them under a
 * new job id. GetStatusAsync then polls that id until the job finishes or the error and retry
 * limits are used up.
 */
using EPiServer.Core;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Base.Connection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Response = Dalnonix.Query.Base.Api.Responses.Response;

namespace Dalnonix.ContentGraph.Cms.Services.Internal {
    public class ContentIndexingJobService : IContentIndexingJobService
    {
        private readonly IEnumerable<IIndexTarget> _indexTargets;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly IContentIndexer _contentIndexer;
        private readonly IContentProviderManager _contentProviderManager;
        private readonly IClient _client;
        private readonly ILoggingSender _loggingSender;
        /// <summary>
        /// Protected rather than private, so derived classes can read the configured version sync
        /// mode and other query options.
        /// </summary>
        protected readonly IOptions<QueryOptions> _queryOption;
        private readonly ISiteDefinitionIndexer _siteDefinitionIndexer;
        private readonly ILanguagesResolver _languagesResolver;
        private readonly ILogger<ContentIndexingJobService> _logger;

        /// <summary>
        /// Falls back to a single CmsIndexTarget, so Start indexes only the content root that
        /// target supplies.
        /// </summary>
        [Obsolete("Use the constructor with index targets")]
        public ContentIndexingJobService([NotNull] IContentIndexer contentIndexer,
            [NotNull] ISiteDefinitionIndexer siteDefinitionIndexer,
            [NotNull] IClient client,
            [NotNull] ILoggingSender loggingSender,
            [NotNull] IContentVersionRepository contentVersionRepository,
            [NotNull] IContentProviderManager contentProviderManager,
            [NotNull] ILanguagesResolver languagesResolver,
            [NotNull] IOptions<QueryOptions> queryOption,
            [NotNull] ILogger<ContentIndexingJobService> logger)
            : this(contentIndexer, siteDefinitionIndexer, client, loggingSender, contentVersionRepository, contentProviderManager, languagesResolver, queryOption, logger, new[] { new CmsIndexTarget() }) { }

        public ContentIndexingJobService([NotNull] IContentIndexer contentIndexer,
            [NotNull] ISiteDefinitionIndexer siteDefinitionIndexer,
            [NotNull] IClient client,
            [NotNull] ILoggingSender loggingSender,
            [NotNull] IContentVersionRepository contentVersionRepository,
            [NotNull] IContentProviderManager contentProviderManager,
            [NotNull] ILanguagesResolver languagesResolver,
            [NotNull] IOptions<QueryOptions> queryOption,
            [NotNull] ILogger<ContentIndexingJobService> logger,
            IEnumerable<IIndexTarget> indexTargets)
        {
            _contentIndexer = contentIndexer;
            _siteDefinitionIndexer = siteDefinitionIndexer;
            _client = client;
            _loggingSender = loggingSender;
            _contentVersionRepository = contentVersionRepository;
            _contentProviderManager = contentProviderManager;
            _languagesResolver = languagesResolver;
            _queryOption = queryOption;
            _logger = logger;
            // Targets are enumerated again on each Start call, and roots shared by several targets
            // are collapsed there by Distinct.
            _indexTargets = indexTargets;
        }

        public async Task<IEnumerable<Response>> Start(CancellationToken cancellationToken = default)
        {
            var results = new List<Response>();

            // Index CMS content
            var indexRoots = _indexTargets.Select(x => x.ContentRoot).Distinct();
            // Responses are appended in root order, and the site-definition response always comes
            // after every content response.
            foreach (var root in indexRoots)
            {
                var contentReferences = _contentProviderManager.GetChildrenRecursive(root, null);
                var responses = await Index(contentReferences, cancellationToken);
                results.AddRange(responses);
            }

            // Index site definitions
            var hostResponse = await _siteDefinitionIndexer.IndexAsync(cancellationToken);
            // A null response from the site-definition indexer is dropped instead of being stored.
            if (hostResponse != null)
            {
                results.Add(hostResponse);
            }

            return results;
        }

        public async Task<string> SendIndexingJobResult(IEnumerable<Response> results)
        {
            // Only non-null OK responses that are ValueResponse<StreamResponse> yield an item, so
            // warnings, errors and other response types add no journal id; an item's JournalId is
            // null when its Value is null.
            var resultItems = results.Where(response => response != null && response.Result == Result.OK)
                .OfType<ValueResponse<StreamResponse>>()
                .Select(valueResponse => new IndexingJobResultItem
                {
                    JournalId = valueResponse.Value?.JournalId
                }).ToList();

            // An empty string tells the caller that no job id was generated or pushed, because no
            // response carried a result to report.
            if (resultItems.Count == 0)
            {
                return string.Empty;
            }

            var indexingJobId = Guid.NewGuid().ToString();

            _logger.LogInformation($"Generated new schedule job ID {indexingJobId}.");

            // The method has no token parameter, so this push cannot be cancelled once it starts.
            var response = await _client.PushIndexingJobResult(new IndexingJobResultModel
            {
                Id = indexingJobId,
                Details = resultItems,
            }, CancellationToken.None);

            // On failure the error goes to both the local logger and the logging sender before the
            // exception is thrown; a null response is serialized as the JSON text null.
            if (response != null && response.Result == Result.OK)
            {
                return indexingJobId;
            }
            
            // Throw exception when sending indexingJobId problematic
            var journalIds = string.Join(", ", resultItems.Select(m => m.JournalId));
            var errorMessageHead = $"An exception occurred while sending indexingJobId ({indexingJobId}) to journal with journalIds: {journalIds}";
            var errorMessageDetails = JsonConvert.SerializeObject(response);
            _logger.LogError($"{errorMessageHead}. {errorMessageDetails}");
            _loggingSender.Send(LoggingType.RequestResponse, errorMessageHead, errorMessageDetails, LoggingLevel.Error);
            throw new Exception($"An exception occurred while sending indexingJobId to journal with result: {errorMessageDetails}. (see log for more information)");
        }

        public async Task<IndexingJobStatusModel> GetStatusAsync(Id jobId, int numberOfRetry, TimeSpan intervalCheck, TimeSpan sleepOnFailure, CancellationToken cancellationToken = default)
        {
            var lastErrorMessage = string.Empty;
            var resultErrorRetry = 0;

            // Only a caught exception moves this loop forward, because normal polling stays inside
            // the inner while loop; with numberOfRetry 2, three attempts that throw are allowed,
            // each followed by a sleepOnFailure delay.
            for (var retry = 0; retry <= numberOfRetry; retry++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Wait for indexing job to complete
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var valueResponse = await _client.GetIndexingJobStatusAsync(jobId, cancellationToken);
                        if (valueResponse.Result == Result.OK)
                        {
                            var indexingJobStatus = valueResponse.Value.Status;
                            // Failing is treated as finished as well, so the caller gets the model
                            // back and must check its Status to tell success from failure.
                            var isCompleted = indexingJobStatus == IndexingJobStatus.Completed ||
                                              indexingJobStatus == IndexingJobStatus.Failing;
                            if (isCompleted)
                            {
                                if (valueResponse.Value.FailingJournals.Any())
                                {
                                    _logger.LogError("There were some issues during content synchronization. Failing journals: " + string.Join(", ", valueResponse.Value.FailingJournals));
                                }

                                return valueResponse.Value;
                            }

                            // The job is still running, so the method waits one intervalCheck
                            // before polling again.
                            await Task.Delay(intervalCheck, cancellationToken);
                        }
                        else
                        {
                            lastErrorMessage = valueResponse.Error?.Message;
                            _logger.LogError($"Failed to get the current status for indexing job id `{jobId}. {valueResponse.Error?.Message}");

                            // Failed to get the current status, we return null
                            if (valueResponse.Error?.Status == 404)
                            {
                                return null;
                            }

                            // resultErrorRetry counts non-OK responses across the whole call and
                            // is never reset by the outer loop; with numberOfRetry 2, the first
                            // two errors each add one and wait, and the third returns with the
                            // last error message attached.
                            if (resultErrorRetry >= numberOfRetry)
                            {
                                valueResponse.Value.Error = lastErrorMessage;
                                return valueResponse.Value;
                            }

                            resultErrorRetry++;
                            await Task.Delay(intervalCheck, cancellationToken);
                        }
                    }
                }
                catch (ServiceException e)
                {
                    lastErrorMessage = e.Message + e.StackTrace;
                    _logger.LogError(e, $"Failed to get the current status for indexing job id `{jobId}` with retry {retry + 1} of {numberOfRetry}");
                    await Task.Delay(sleepOnFailure, cancellationToken);
                }
                catch (Exception e)
                {
                    lastErrorMessage = e.Message + e.StackTrace;
                    _logger.LogError(e, $"Failed to get the current status for indexing job id `{jobId}` with retry {retry + 1} of {numberOfRetry}");
                    await Task.Delay(sleepOnFailure, cancellationToken);
                }
            }

            // Reached when cancellation ends the loops or when every outer retry ended in an
            // exception, so the job's real state is unknown and Canceled is reported with the last
            // error.
            return new IndexingJobStatusModel
            {
                Status = IndexingJobStatus.Canceled,
                Error = lastErrorMessage
            };
        }

        public async Task<IEnumerable<Response>> Index(IEnumerable<ContentReference> contentLinks, CancellationToken cancellationToken = default)
        {
            // Each language name from the resolver becomes a CultureInfo; the sequence is lazy and
            // is enumerated again for each content link passed to the version repository.
            var languages = _languagesResolver.GetUsedLanguages().Select(x => new CultureInfo(x));

            var contentReferences = GetContentReferences(contentLinks, languages);

            // The sequence of references is lazy, so the version lookups actually run while the
            // indexer enumerates it.
            return (await _contentIndexer.IndexAsync(contentReferences, true, cancellationToken))
                .Where(r => r.Result <= Result.Warning)
                .Select(r =>
                {
                    // An Error result gets a ResponseError if it has none, and its message is
                    // rebuilt from the status and the original message, which the interpolation
                    // reads before the assignment.
                    if (r.Result == Result.Error)
                    {
                        r.Error = r.Error ?? new ResponseError();
                        r.Error.Message = $"An error while sync content. Status: {r.Error?.Status}, message: {r.Error?.Message}.";
                    }

                    return r;
                })
                .ToList();
        }

        /// <summary>
        /// Expands each link into the ContentLinks of its versions in the given languages, keeping
        /// only the statuses the configured ContentVersionSyncMode supports, and flattens them into
        /// a single sequence.
        /// </summary>
        private IEnumerable<ContentReference> GetContentReferences(IEnumerable<ContentReference> contentLinks, IEnumerable<CultureInfo> languages)
        {
            return contentLinks
                .Select(contentLink =>
                {
                    try
                    {
                        // ToList forces the repository call inside the try block; without it, a
                        // ContentNotFoundException would be raised later during enumeration,
                        // outside this handler.
                        return _contentVersionRepository.List(contentLink, m => _queryOption.Value.ContentVersionSyncMode.IsStatusSupported(m.Status), languages)
                            .Select(m => m.ContentLink)
                            .ToList();
                    }
                    catch (ContentNotFoundException)
                    {
                        // Content that no longer exists adds no references instead of stopping the
                        // whole batch.
                        return new List<ContentReference>();
                    }
                })
                .SelectMany(m => m);
        }
    }
}
