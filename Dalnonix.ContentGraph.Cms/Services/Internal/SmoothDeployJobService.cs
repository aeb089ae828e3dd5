/*
 * Pushes CMS content and site settings to a search index, checks indexing jobs, and turns the CMS
 * activity log into delta work. A full sync goes through Start: it walks every distinct content
 * root, expands each item into the versions the sync mode allows, and indexes them before the site
 * definitions. A delta sync starts with ExtractActivities, which returns items to re-index and
 * items to delete. DeltaIndex then indexes those items in batches, adds up progress in the job
 * store and reports the last activity id it finished. DeleteAsync removes entries,
 * SendIndexingJobResult reports the journal ids of successful sends for a job, and GetStatusAsync
 * polls that job until it ends.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Web;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Base.Connection;
using Dalnonix.Query.Base.Api.Models.Internal;
namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
    internal class SmoothDeployJobService
    {
        /// <summary>
        /// Number of modified-content activities DeltaIndex hands to each batch; referencing
        /// content is added on top of these.
        /// </summary>
        private const int ActivityBatchSize = 10;
        private readonly IContentLoader _contentLoader;
        private readonly IActivityQueryService _changeLogQueryService;
        private readonly IReferenceResolver _referenceResolver;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly IContentIndexer _contentIndexer;
        /// <summary>
        /// Read on every use through Value, so sync mode, batch size and the referencing-content
        /// switch are read at the point of each call, not once at construction.
        /// </summary>
        private readonly IOptions<QueryOptions> _queryOption;
        /// <summary>
        /// Several targets can share one content root; Start removes duplicate roots so such a tree
        /// is indexed once.
        /// </summary>
        private readonly IEnumerable<IIndexTarget> _indexTargets;
        private readonly IContentProviderManager _contentProviderManager;
        private readonly ILanguagesResolver _languagesResolver;
        private readonly ISiteDefinitionIndexer _siteDefinitionIndexer;
        private readonly IClient _client;
        private readonly ILoggingSender _loggingSender;
        private readonly ILogger<SmoothDeployJobService> _logger;
        /// <summary>
        /// Holds the running item counters that DeltaIndex loads, adds to and saves after each
        /// batch that gets responses.
        /// </summary>
        private readonly ISmoothDeployJobStore _store;

        public SmoothDeployJobService(
            IContentLoader contentLoader,
            IActivityQueryService changeLogQueryService,
            IReferenceResolver referenceResolver,
            IContentVersionRepository contentVersionRepository,
            IPermanentLinkMapper permanentLinkMapper,
            IOptions<QueryOptions> options,
            IContentIndexer contentIndexer,
            IEnumerable < IIndexTarget > indexTargets,
            IContentProviderManager contentProviderManager,
            ILanguagesResolver languagesResolver,
            ISiteDefinitionIndexer siteDefinitionIndexer,
            IClient client,
            ILoggingSender loggingSender,
            ILogger<SmoothDeployJobService> logger,
            ISmoothDeployJobStore smoothDeployJobStore)
        {
            _contentLoader = contentLoader;
            _changeLogQueryService = changeLogQueryService;
            _referenceResolver = referenceResolver;
            _contentVersionRepository = contentVersionRepository;
            _permanentLinkMapper = permanentLinkMapper;
            _queryOption = options;
            _contentIndexer = contentIndexer;
            _indexTargets = indexTargets;
            _contentProviderManager = contentProviderManager;
            _languagesResolver = languagesResolver;
            _siteDefinitionIndexer = siteDefinitionIndexer;
            _client = client;
            _loggingSender = loggingSender;
            _logger = logger;
            _store = smoothDeployJobStore;
        }

        /// <summary>
        /// The responses from all roots come first, followed by the site-definition response when
        /// one exists. A null result from the site indexer is dropped, not added as a failure, so a
        /// caller counting failures sees only content errors for it.
        /// </summary>
        public async Task<IEnumerable<Response>> Start(CancellationToken cancellationToken = default)
        {
            List<Response> results = new();
            IEnumerable<ContentReference> contentRoots = _indexTargets.Select(x => x.ContentRoot)
                .Distinct();

            foreach (var contentRoot in contentRoots)
            {
                // Every descendant of the root is collected and passed to Index, which expands
                // each one into the versions to send.
                IEnumerable<ContentReference> contentLinks = _contentProviderManager.GetChildrenRecursive(contentRoot);
                var indexeds = await Index(contentLinks, cancellationToken);

                results.AddRange(indexeds);
            }

            //Fill site to Graph
            ValueResponse<StreamResponse>? result = await _siteDefinitionIndexer.IndexAsync(cancellationToken);

            if (result != null)
            {
                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// The outer loop gives numberOfRetry + 1 attempts against thrown exceptions, so
        /// numberOfRetry = 2 allows up to three; each exception is logged and followed by a
        /// sleepOnFailure pause. Inside one attempt the job is polled every intervalCheck until it
        /// reports Completed or Error. A 404 returns null. Cancellation ends the loop, and so does
        /// running out of attempts; both return a NotRead status carrying the last error message
        /// seen.
        /// </summary>
        public async Task<IndexingJobStatusModel?> GetStatusAsync(Id jobId
            , int numberOfRetry, TimeSpan intervalCheck, TimeSpan sleepOnFailure
            , CancellationToken cancellationToken = default)
        {
            string? lastErrorMessage = string.Empty;
            // Counts failed status replies over the whole call and is never reset by the outer
            // loop, so numberOfRetry caps failed replies in total, not per attempt.
            int resultErrorRetry = 0;
            for (int retry = 0; retry <= numberOfRetry; retry++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                try
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var result = await _client.GetIndexingJobStatusAsync(jobId, cancellationToken);
                        if (result.Result == Result.Success)
                        {
                            // Any status other than Completed or Error (for example a job still
                            // running) falls to the default branch and is polled again after
                            // intervalCheck.
                            switch (result.Value!.Status)
                            {
                                case IndexingJobStatus.Completed:
                                case IndexingJobStatus.Error:
                                    // Failing journals are only logged; the status is still
                                    // returned as is, so the caller decides what a partly failed
                                    // job means.
                                    if (result.Value.FailingJournals.Any())
                                    {
                                        _logger.LogError("There were some issues during content synchronization. Failing journals: " + string.Join(", ", result.Value.FailingJournals));
                                    }

                                    return result.Value;
                                default:
                                    await Task.Delay(intervalCheck, cancellationToken);
                                    break;
                            }
                        }
                        else
                        {
                            lastErrorMessage = result.Error?.Message;
                            _logger.LogError($"Failed to get the current status for indexing job id `{jobId}. {result.Error?.Message}");
                            // A missing job is reported as null, which callers can tell apart from
                            // a NotRead result that means the status could not be read.
                            if (result.Error?.Status == 404)
                            {
                                return null;
                            }
                            if (resultErrorRetry < numberOfRetry)
                            {
                                resultErrorRetry++;
                                await Task.Delay(intervalCheck, cancellationToken);
                            }
                            else
                            {
                                return new IndexingJobStatusModel { Status = IndexingJobStatus.NotRead, Error = lastErrorMessage };
                            }

                            // Returns to the top of the polling loop so the next status request
                            // goes out after the delay, without leaving the current outer attempt.
                            continue;
                        }
                    }
                }
                catch (ServiceException exception)
                {
                    // The stack trace is appended so the NotRead result returned at the end
                    // carries the whole failure text, not just the message.
                    lastErrorMessage = exception.Message + exception.StackTrace;
                    _logger.LogError(exception, $"Failed to get the current status for indexing job id `{jobId}` with retry {retry + 1} of {numberOfRetry}");
                    await Task.Delay(sleepOnFailure, cancellationToken);
                }
                catch (Exception exception)
                {
                    lastErrorMessage = exception.Message + exception.StackTrace;
                    _logger.LogError(exception, $"Failed to get the current status for indexing job id `{jobId}` with retry {retry + 1} of {numberOfRetry}");
                    await Task.Delay(sleepOnFailure, cancellationToken);
                }
            }

            return new IndexingJobStatusModel { Status = IndexingJobStatus.NotRead, Error = lastErrorMessage };
        }
        /// <summary>
        /// Expands each content link into the versions whose status the configured sync mode
        /// supports, limited to the given languages. An item that no longer exists gives an empty
        /// list instead of stopping the sequence. The sequence is lazy, so this expansion and the
        /// exception handling take place when the indexer enumerates it.
        /// </summary>
        private IEnumerable<ContentReference> GetContentReferences(IEnumerable<ContentReference> contentLinks,
            IEnumerable<System.Globalization.CultureInfo> languages)
        {
            return contentLinks.Select(contentLink =>
            {
                try
                {
                    // ToList runs inside the try block, so a ContentNotFoundException thrown while
                    // the version list is read is still caught here.
                    return _contentVersionRepository.List(contentLink, v => _queryOption.Value.ContentVersionSyncMode.IsStatusSupported(v.Status), languages)
                        .Select(m => m.ContentLink).ToList();
                }
                catch (ContentNotFoundException)
                {
                    return new List<ContentReference>();
                }
            })
            .SelectMany(m => m);
        }
        /// <summary>
        /// Languages come from the resolver's list of used languages. Only Failure, Success and
        /// PartialSuccess responses are kept. Each failure gets an error message that wraps the
        /// original status and message.
        /// </summary>
        public async Task<IEnumerable<Response>> Index(IEnumerable<ContentReference> contentLinks
            , CancellationToken cancellationToken = default)
        {
            var languages = _languagesResolver.GetUsedLanguages().Select(x => new System.Globalization.CultureInfo(x));
            var contentLinksWithVersionInfo = GetContentReferences(contentLinks, languages);


            return (
                await _contentIndexer.IndexAsync(contentLinksWithVersionInfo, true, cancellationToken))
                .Where(r => r.Result is Result.Failure or Result.Success or Result.PartialSuccess)
                .Select(r =>
            {
                // The interpolated text is built before the assignment, so it still holds the old
                // message. A response with status 500 and message "timeout" ends up as "An error
                // while sync content. Status: 500, message: timeout.".
                if(r.Result == Result.Failure)
                {
                    // A failure with no error object gets an empty one, so the message can be set;
                    // its status then appears blank in the text.
                    r.Error ??= new ResponseError();
                    r.Error.Message = $"An error while sync content. Status: {r.Error?.Status}, message: {r.Error?.Message}.";
                }

                return r;
            }).ToList();
        }

        /// <summary>
        /// Returns the id of the last activity in the last batch that produced responses, or 0 if
        /// none did. Batches after a failed request are not sent. The failed batch does not move
        /// lastProcessedId, so a caller resuming from it picks that batch up again.
        /// </summary>
        public async Task<(long lastProcessedId, List<Response> indexingResults)> DeltaIndex(List<ModifiedContentActivityModel> actionModels, CancellationToken cancellationToken = default)
        {
            long lastProcessedId = 0;
            List<Response> indexingResults = new();
            var batchContentLinks = new BatchBuilder<ModifiedContentActivityModel, ModifiedContentActivityModel>(
                actionModels,
                _ => true,
                a => a,
                ActivityBatchSize
            );

            IList<ModifiedContentActivityModel> modifiedContentActionModels;

            // Batches are taken until GetNextItems returns an empty list; cancellation is checked
            // before each batch is indexed.
            while ((modifiedContentActionModels = batchContentLinks.GetNextItems()).Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var referencingItems = new List<ContentReference>();

                // When enabled, content that references any changed item in the batch is
                // re-indexed with it. Each referencing item is expanded into its versions for the
                // current sync mode.
                if (_queryOption.Value.SyncReferencingContents)
                {
                    referencingItems = modifiedContentActionModels
                        .SelectMany(x => GetReferencesToContent(x.ContentLink))
                        .Distinct()
                        .ToList();
                }

                var contentLinks = modifiedContentActionModels.Select(m => m.ContentLink).ToList();
                contentLinks.AddRange(referencingItems);

                // Distinct removes overlap between changed items and the content that references
                // them, so a link in both lists is sent once.
                var indexedResponses = await _contentIndexer.IndexAsync(contentLinks.Distinct(), true, cancellationToken);

                if (indexedResponses != null && indexedResponses.Any())
                {
                    // State is loaded and saved again for each batch, so progress counts survive a
                    // later break or exception.
                    var state = _store.LoadJobState();

                    // Failures are counted by response, not by item. Three responses that sent 10
                    // items in all, one of them failed, add 10 to ItemsToSync and 9 to
                    // ItemsSynced.
                    var failedItems = indexedResponses.Count(t => t.Result == Result.Failure);
                    var syncedItems = indexedResponses.Sum(c => c.SentItemsCount);

                    state.ItemsToSync += syncedItems;
                    state.ItemsSynced += syncedItems - failedItems;

                    _store.SaveJobState(state);

                    indexingResults.AddRange(indexedResponses);

                    // The batch's responses are already recorded before this check, so the caller
                    // still gets the failure details when the loop stops.
                    if (HasErrorFromRequest(indexedResponses))
                    {
                        break;
                    }

                    lastProcessedId = modifiedContentActionModels.Last().ActivityId;
                }
            }

            return (lastProcessedId, indexingResults);
        }

        /// <summary>
        /// Actions that carry a version status are removed by status, and the rest by path;
        /// duplicates in each group are removed by the models' equality. Both groups are always
        /// sent, status first, even if the first group fails. The combined list puts path responses
        /// before status responses.
        /// </summary>
        public async Task<List<Response>> DeleteAsync(List<DeleteContentActionModel> actionModels, CancellationToken cancellationToken = default)
        {
            var itemsByStatus = actionModels.Where(m => m.VersionStatus.HasValue)
                .Select(m => new DeleteItemModel(m.ContentGuid, m.WorkId, m.Language?.Name, m.VersionStatus, m.HardDeleted))
                .Distinct();

            var itemsByPath = actionModels.Where(m => !m.VersionStatus.HasValue)
                .Select(m => new DeleteByPathModel(m.ContentGuid, m.WorkId, m.Language?.Name, m.HardDeleted, _queryOption.Value.PreventFieldCollision)).Distinct();

            var deleteByStatus = await DeleteByStatusAsync(itemsByStatus, cancellationToken);
            var deleteByPath = await DeleteByPathAsync(itemsByPath, cancellationToken);

            var responses = new List<Response>(deleteByPath.Count + deleteByStatus.Count);
            responses.AddRange(deleteByPath);
            responses.AddRange(deleteByStatus);
            return responses;
        }

        /// <summary>
        /// Reads content activities created after fromTime in ID order, in pages of up to 100, and
        /// keeps paging until a page yields no content activities. Later activities override
        /// earlier ones. A deletion cancels pending re-indexing of the same content, and a restore
        /// from trash cancels pending deletions. Modified items are returned ordered by the id of
        /// the activity that last touched them.
        /// </summary>
        public async Task<DeltaActivityExtractModel> ExtractActivities(DateTime fromTime)
        {
            var deletedItems = new List<DeleteContentActionModel>();
            // Keyed by content link, so several activities on the same version leave one entry
            // holding the latest activity id and flags.
            var modifiedContentActions = new Dictionary<ContentReference, ModifiedContentActivityModel>(ContentReferenceComparer.Default);
            long fromActivity = 0;
            // Last activity seen for each content guid and work id pair. It lets a new activity on
            // the same version tell which earlier status it replaced.
            var processed = new Dictionary<string, Activity>();
            var query = new ActivityQuery
            {
                CreatedAfter = fromTime,
                ActivityType = "Content",
                Order = ActivityOrder.ByID,
                MaxResults = 100
            };

            var allActivities = (await _changeLogQueryService.ListActivitiesAsync(query)).OfType<ContentActivity>();

            while (allActivities.Any())
            {
                foreach (ContentActivity activity in allActivities)
                {
                    fromActivity = activity.ID;
                    // Items removed for good: each deleted guid becomes a hard delete, and any
                    // pending re-index for those guids is dropped so it is not sent after the
                    // delete.
                    if (activity is ContentDeletedItemsActivity deleteItemsActivity)
                    {
                        deletedItems.AddRange(deleteItemsActivity
                            .DeletedIdentities
                            .Select(contentGuid => new DeleteContentActionModel(activity.ID, contentGuid, hardDeleted: true)));

                        foreach (KeyValuePair<ContentReference, ModifiedContentActivityModel> kv in modifiedContentActions.Where(kv => deleteItemsActivity
                                     .DeletedIdentities.Contains(kv.Value.ContentGuid))
                                     .ToList())
                        {
                            modifiedContentActions.Remove(kv.Key);
                        }

                        continue;
                    }

                    // Removing a language gives a hard delete for that guid and language without a
                    // work id.
                    if (activity is ContentDeleteLanguageActivity deleteLanguageActivity)
                    {
                        deletedItems.Add(new DeleteContentActionModel(activity.ID, deleteLanguageActivity.ContentGuid, null, deleteLanguageActivity.Language, hardDeleted: true));
                        continue;
                    }

                    // Only this exact version is dropped from the pending re-index set. Other
                    // versions of the same item stay queued.
                    if (activity is ContentDeleteVersionActivity deleteItemVersionActivity)
                    {
                        modifiedContentActions.Remove(deleteItemVersionActivity.ContentLink);
                        deletedItems.Add(new DeleteContentActionModel(activity.ID, deleteItemVersionActivity.ContentGuid, deleteItemVersionActivity.ContentLink.WorkID, hardDeleted: true));
                        continue;
                    }

                    // Activities of this type produce no work here; removals reach the index
                    // through the other delete activities above.
                    if (activity is ContentDeleteActivity)
                    {
                        continue;
                    }

                    if (activity is ContentMoveActivity moveIActivity)
                    {
                        // Moving to the trash makes soft deletes (hardDeleted is not set) for the
                        // item and all its current descendants. Pending re-indexing for any of
                        // them is dropped.
                        if (IsMoveToTrash(activity))
                        {
                            deletedItems.Add(new DeleteContentActionModel(moveIActivity.ID, moveIActivity.ContentGuid));
                            var children = _contentLoader.GetDescendents(moveIActivity.ContentLink);
                            var childrenGuids = _permanentLinkMapper.Find(children).Select(m => m.Guid).ToList();

                            deletedItems.AddRange(childrenGuids.Select(contentGuid =>
                                new DeleteContentActionModel(moveIActivity.ID, contentGuid)));

                            foreach (KeyValuePair<ContentReference, ModifiedContentActivityModel> kv in modifiedContentActions.Where(kv =>
                                         childrenGuids.Contains(kv.Value.ContentGuid)
                                         || kv.Value.ContentGuid == moveIActivity.ContentGuid).ToList()) //remove parent
                            {
                                modifiedContentActions.Remove(kv.Key);
                            }

                            continue;
                        }

                        // Restoring undoes earlier trash deletes in this extraction for the item
                        // and its descendants. All of them are queued for re-indexing, with both
                        // flags set as for a publish.
                        if (IsRestoreFromTrash(activity))
                        {
                            deletedItems.RemoveAll(x => x.ContentGuid == moveIActivity.ContentGuid);

                            var children = _permanentLinkMapper.Find(_contentLoader.GetDescendents(moveIActivity.ContentLink)).ToList();
                            modifiedContentActions[moveIActivity.ContentLink] = new ModifiedContentActivityModel(activity.ID, moveIActivity.ContentLink, moveIActivity.ContentGuid, true, true);
                            foreach (var child in children)
                            {
                                deletedItems.RemoveAll(x => x.ContentGuid == child.Guid);
                                modifiedContentActions[child.ContentReference] = new ModifiedContentActivityModel(activity.ID, child.ContentReference, child.Guid, true, true);
                            }
                            continue;
                        }
                    }

                    // Moves that neither trash nor restore fall through to here and are queued
                    // through CanSync.
                    if (CanSync(activity))
                    {
                        modifiedContentActions[activity.ContentLink] = new ModifiedContentActivityModel(activity.ID, activity.ContentLink, activity.ContentGuid, activity is ContentPublishActivity, activity is ContentPublishActivity);
                    }

                    //check for status change needs delete
                    string activityKey = $"{activity.ContentGuid}_{activity.ContentLink.WorkID}";
                    // Key for one version of one item. For example, a Save and then a CheckIn on
                    // the same work id let GetObsoletedVersionStatus delete the entry left by the
                    // Save.
                    processed.TryGetValue(activityKey, out var previousActivity);
                    VersionStatus? obsoletedVersionStatus = GetObsoletedVersionStatus(activity, previousActivity as ContentActivity);

                    if (obsoletedVersionStatus != null)
                    {
                        deletedItems.Add(new DeleteContentActionModel(
                            activity.ID,
                            activity.ContentGuid,
                            activity.ContentLink.WorkID,
                            activity.Language,
                            obsoletedVersionStatus
                        ));
                    }

                    // Only activities that reach this point are recorded. Delete, trash and
                    // restore activities never become the previous activity for a later one.
                    processed[activityKey] = activity;
                }

                // Later pages continue right after the last content activity seen, by id. The time
                // filter is cleared, since the id alone now sets the starting point.
                query.FromActivity = fromActivity + 1;
                query.CreatedAfter = null;

                allActivities = (await _changeLogQueryService.ListActivitiesAsync(query)).OfType<ContentActivity>();
            }

            var modifiedContentActivityModels = modifiedContentActions.OrderBy(m => m.Value.ActivityId).Select(m => m.Value).ToList();

            return new DeltaActivityExtractModel
            {
                ModifiedContentActions = modifiedContentActivityModels,
                DeletedContentActions = deletedItems
            };
        }

        /// <summary>
        /// Collects the journal ids of successful stream responses and reports them for the job. It
        /// returns how many were reported, and returns 0 without calling the service when there are
        /// none. If the push does not succeed, the error is logged, sent to the logging sender, and
        /// thrown as an exception.
        /// </summary>
        public async Task<int> SendIndexingJobResult(Id indexingJobId, IEnumerable<Response> results)
        {
            var resultItems = results.OfType<ValueResponse<StreamResponse>>()
                .Where(response => response.Result == Result.Success && response.Value != null)
                .Select(valueResponse => new IndexingJobResultItem
                {
                    JournalId = valueResponse.Value!.JournalId
                })
                .ToList();

            if (resultItems.Count == 0)
            {
                return resultItems.Count;
            }

            _logger.LogInformation($"Generated new schedule job ID {indexingJobId}.");

            var result = await _client.PushIndexingJobResult(
               new IndexingJobResultModel
               {
                   Id = indexingJobId,
                   Details = resultItems
               });

            if (result != null &&
                result.Result == Result.Success)
            {
                return resultItems.Count;
            }

            // A null push result serializes to "null", so the logged and thrown text still shows
            // that nothing came back.
            var resultString = JsonConvert.SerializeObject(result);
            var journalIds = string.Join(", ", resultItems.Select(m => m.JournalId));
            var errorMessage = $"An exception occurred while sending indexingJobId ({indexingJobId}) to journal with journalIds: {journalIds}";

            _logger.LogError(errorMessage + ". " + resultString);
            _loggingSender.Send(LoggingType.Job, errorMessage, resultString, LoggingLevel.Error);

            throw new Exception("An exception occurred while sending indexingJobId to journal with result: " + resultString + ". (see log for more information)");
        }

        /// <summary>
        /// Only stream responses count. A null sequence counts as an error, while other response
        /// types or an empty sequence count as no error.
        /// </summary>
        public static bool HasErrorFromRequest(IEnumerable<Response>? responses)
        {
            return responses?.OfType<ValueResponse<StreamResponse>>().Any(t => t.Result == Result.Failure) ?? true;
        }

        /// <summary>
        /// Wraps one response so the batch delete loop can reuse the same failure rule as
        /// DeltaIndex.
        /// </summary>
        private static bool HasErrorFromRequest(Response? response)
        {
            return HasErrorFromRequest(new Response[] { response });
        }

        /// <summary>
        /// A move counts as trashing only when its new parent is the waste basket; restoring in
        /// IsRestoreFromTrash checks the old parent instead.
        /// </summary>
        private static bool IsMoveToTrash(ContentActivity activity)
        {
            if (activity.ActionType == ContentActionType.Move && activity is ContentMoveActivity activityObject)
            {
                return activityObject.NewParent == ContentReference.WasteBasket;
            }

            return false;
        }

        private static bool IsRestoreFromTrash(ContentActivity activity)
        {
            if (activity.ActionType == ContentActionType.Move && activity is ContentMoveActivity activityObject)
            {
                return activityObject.OldParent == ContentReference.WasteBasket;
            }

            return false;
        }

        /// <summary>
        /// Publishing always syncs. Draft-type actions sync only when the sync mode includes more
        /// than published versions. Moves sync unless they go to the trash, and every other action
        /// type is ignored.
        /// </summary>
        private bool CanSync(ContentActivity activity)
        {
            if(activity.ActionType == ContentActionType.Publish)
            {
                return true;
            }

            switch (activity.ActionType)
            {
                case ContentActionType.CheckIn:
                case ContentActionType.Create:
                case ContentActionType.Save:
                case ContentActionType.Reject:
                case ContentActionType.RequestApproval:
                case ContentActionType.CheckOut:
                    return _queryOption.Value.ContentVersionSyncMode != ContentVersionSyncMode.PublishedOnly;

                case ContentActionType.Move when !IsMoveToTrash(activity):
                    return true;
                default:
                    return false;
            }
        }

        private List<ContentReference> GetReferencesToContent(ContentReference contentLink)
        {
            // Finds content that references this item using the Descendant option. Each of those
            // items is then expanded into every version the sync mode keeps, so a single change
            // can re-index many versions.
            var descendantReferences = _referenceResolver.GetReferencing(contentLink, 3, false);

            //no maximum count is specified, as there's imposed limit for delta sync scenario.
            return descendantReferences.SelectMany(m => _contentVersionRepository.GetContentVersions(m, _queryOption.Value.ContentVersionSyncMode)).ToList();
        }
        /// <summary>
        /// Sends items in batches of MaxBatchSize through the given delete action and collects one
        /// response per batch. It checks for cancellation before each batch and stops after the
        /// first failed response, so later batches are never sent.
        /// </summary>
        private async Task<List<Response>> DeleteByAsync<TModel>(IEnumerable<TModel> items, Func<IList<TModel>, CancellationToken, Task<Response>> action, CancellationToken cancellationToken)
        {
            var responses = new List<Response>();
            var batch = new BatchBuilder<TModel, TModel>(items, _ => true, a => a, _queryOption.Value.MaxBatchSize);

            IList<TModel> list;
            while ((list = batch.GetNextItems()).Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Response response = await action(list, cancellationToken);

                responses.Add(response);

                if (HasErrorFromRequest(response))
                {
                    break;
                }
            }

            return responses;
        }

        /// <summary>
        /// Status deletes and path deletes share the batching loop and differ only in the overload
        /// of the indexer's delete method.
        /// </summary>
        private Task<List<Response>> DeleteByStatusAsync(IEnumerable<DeleteItemModel> items, CancellationToken cancellationToken)
        {
            return DeleteByAsync(items, (list, token) => _contentIndexer.DeleteAsync(list, token), cancellationToken);
        }

        private Task<List<Response>> DeleteByPathAsync(IEnumerable<DeleteByPathModel> items, CancellationToken cancellationToken)
        {
            return DeleteByAsync(items, (list, token) => _contentIndexer.DeleteAsync(list, token), cancellationToken);
        }

        /// <summary>
        /// Works out which earlier status of this version should be removed from the index, based
        /// on the new action and the previous one on the same version. CheckIn or Reject remove
        /// CheckedOut after a Save, Rejected after a Reject, and AwaitingApproval otherwise,
        /// including when there is no previous activity. Publish takes the previous status from the
        /// activity itself. Any other action, and a RequestApproval after anything other than Save,
        /// Reject or CheckIn, returns null, so nothing is deleted.
        /// </summary>
        private static VersionStatus? GetObsoletedVersionStatus(ContentActivity activity, ContentActivity? previousActivity)
        {
            switch (activity.ActionType)
            {
                case ContentActionType.CheckIn:
                case ContentActionType.Reject:
                    switch (previousActivity?.ActionType)
                    {
                        case ContentActionType.Save:
                            return VersionStatus.CheckedOut;
                        case ContentActionType.Reject:
                            return VersionStatus.Rejected;
                    }

                    return VersionStatus.AwaitingApproval;

                case ContentActionType.Publish when activity is ContentPublishActivity publishActivity:
                    return publishActivity.PreviousStatus;

                // A CheckOut after anything but a Save, or with no earlier activity, removes the
                // Rejected entry.
                case ContentActionType.CheckOut:
                    return previousActivity?.ActionType == ContentActionType.Save
                        ? VersionStatus.CheckedOut
                        : VersionStatus.Rejected;

                case ContentActionType.RequestApproval:
                    switch (previousActivity?.ActionType)
                    {
                        case ContentActionType.Save:
                            return VersionStatus.CheckedOut;
                        case ContentActionType.Reject:
                            return VersionStatus.Rejected;
                        case ContentActionType.CheckIn:
                            return VersionStatus.CheckedIn;
                    }

                    break;
            }

            return null;
        }
    }
}
