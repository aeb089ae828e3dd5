/*
 * Reads content activities from the CMS activity log after a given activity id and turns them into
 * index updates for a content graph. ExtractActivities pages through the activities in
 * chronological order. It keeps the latest modification per content GUID and a list of deletions,
 * and it lets later moves to or from the trash cancel earlier entries. Index sends the modified
 * links, optionally with content that references them, to the indexing job service in small
 * batches and reports how far it got. DeleteAsync sends deletions as by-status and by-path
 * requests concurrently, and every batch loop stops at the first failed stream response.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction.Activities;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IContentRepository = EPiServer.IContentRepository;
using IContentVersionRepository = EPiServer.Core.IContentVersionRepository;

namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
    /// <summary>
    /// Holds only injected, read-only dependencies; every method builds its own working
    /// collections, so calls share no mutable state.
    /// </summary>
    internal class DeltaSynchronizationJobService
    {
        /// <summary>
        /// Number of modified actions per indexing call in Index; deletions are batched by
        /// QueryOptions.MaxBatchSize instead.
        /// </summary>
        private const int ActivityBatchSize = 10;

        private readonly IContentIndexingJobService _contentIndexingJobService;
        private readonly IContentLoader _contentLoader;
        private readonly IActivityQueryService _changeLogQueryService;
        private readonly IContentRepository _contentRepository;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly IContentIndexer _contentIndexer;
        private readonly IOptions<QueryOptions> _queryOption;

        /// <summary>
        /// Resolves every dependency from the service locator; options come before the indexer
        /// here, matching the order of the injecting constructor's parameters.
        /// </summary>
        public DeltaSynchronizationJobService() : this(
            ServiceLocator.Current.GetInstance<IContentIndexingJobService>(),
            ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IActivityQueryService>(),
            ServiceLocator.Current.GetInstance<IContentRepository>(),
            ServiceLocator.Current.GetInstance<IContentVersionRepository>(),
            ServiceLocator.Current.GetInstance<IPermanentLinkMapper>(),
            ServiceLocator.Current.GetInstance<IOptions<QueryOptions>>(),
            ServiceLocator.Current.GetInstance<IContentIndexer>()
        )
        {
        }

        public DeltaSynchronizationJobService(
            IContentIndexingJobService contentIndexingJobService,
            IContentLoader contentLoader,
            IActivityQueryService changeLogQueryService,
            IContentRepository contentRepository,
            IContentVersionRepository contentVersionRepository,
            IPermanentLinkMapper permanentLinkMapper,
            IOptions<QueryOptions> options,
            IContentIndexer contentIndexer)
        {
            _contentIndexingJobService = contentIndexingJobService;
            _contentLoader = contentLoader;
            _changeLogQueryService = changeLogQueryService;
            _contentRepository = contentRepository;
            _contentVersionRepository = contentVersionRepository;
            _permanentLinkMapper = permanentLinkMapper;
            _queryOption = options;
            _contentIndexer = contentIndexer;
        }
        /// <summary>
        /// Returns the ActivityId of the last item in the last batch that produced responses
        /// without a failure, or 0 if none did. It also returns every response received, including
        /// those of the failing batch. For example, with activity ids 1..25 split as 10, 10 and 5,
        /// a failure in the second batch returns both batches' responses and lastProcessedId 10.
        /// </summary>
        public async Task<(long, List<Response>)> Index(List<ModifiedContentActionModel> actionModels, CancellationToken cancellationToken = default)
        {
            long lastProcessedId = 0;
            var indexingResults = new List<Response>();
            var batchContentLinks = new BatchBuilder<ModifiedContentActionModel, ModifiedContentActionModel>(
              actionModels, _ => true, a => a, ActivityBatchSize);

            IList<ModifiedContentActionModel> modifiedContentActionModels;
            // The loop ends when the builder hands back an empty list.
            while ((modifiedContentActionModels = batchContentLinks.GetNextItems()).Count > 0)
            {
                // Checked before each batch, so cancellation throws instead of returning partial
                // results.
                cancellationToken.ThrowIfCancellationRequested();

                var referencingContents = new List<ContentReference>();
                // Referencing content is added only when enabled; each referencing owner expands
                // to its versions under the configured sync mode.
                if (_queryOption.Value.SyncReferencingContents)
                {
                    referencingContents = modifiedContentActionModels
                    .SelectMany(x => GetReferencesToContent(x.ContentLink))
                    .Distinct()
                    .ToList();
                }

                var contentLinks = modifiedContentActionModels
                    .Select(m => m.ContentLink)
                    .ToList();
                contentLinks.AddRange(referencingContents);

                // Distinct drops links that appear both as modified content and as referencing
                // content in the same batch.
                var responses = await _contentIndexingJobService.Index(contentLinks.Distinct(), cancellationToken);

                // A null or empty result neither records responses nor advances lastProcessedId,
                // but the next batch is still attempted.
                if (responses != null && responses.Any())
                {
                    indexingResults.AddRange(responses);
                    // Checked after recording, so the failing responses still reach the caller.
                    if (HasErrorFromRequest(responses))
                        break;

                    // ExtractActivities orders modified actions by ActivityId, so the last item
                    // carries the batch's highest id.
                    lastProcessedId = modifiedContentActionModels.Last().ActivityId;
                }
            }

            return (lastProcessedId, indexingResults);
        }
        /// <summary>
        /// An action with HardDeleted null is deleted by status, and one with VersionStatus null is
        /// deleted by path; an action where both are null goes into both requests.
        /// </summary>
        public async Task<List<Response>> DeleteAsync(List<DeleteContentActionModel> actionModels, CancellationToken cancellationToken = default)
        {
            var itemsToDeleteByStatus = actionModels
                .Where(m => m.HardDeleted == null)
                .Select(m => new DeleteItemModel(
                    m.ContentGuid,
                    m.WorkId,
                    m.Language?.Name,
                    m.VersionStatus,
                    m.HardDeleted))
                .Distinct();

            var itemsToDeleteByPath = actionModels
                .Where(m => m.VersionStatus == null)
                .Select(m => new DeleteByPathModel(
                    m.ContentGuid,
                    m.WorkId,
                    m.Language?.Name,
                    m.HardDeleted))
                .Distinct();

            // Both delete loops start before either is awaited, so they run concurrently, and each
            // stops on its own first failure.
            var tasks = new[]
            {
                DeleteByStatusAsync(itemsToDeleteByStatus, cancellationToken),
                DeleteByPathAsync(itemsToDeleteByPath, cancellationToken)
            };

            await Task.WhenAll(tasks);

            // The by-status list is extended in place with the by-path results, so status
            // responses come first.
            var results = tasks.First().Result;
            results.AddRange(tasks.Last().Result);

            return results;
        }

        /// <summary>
        /// Requests pages of 100 activities starting just after startActivityId. Each next page
        /// starts after the last activity seen, and the loop ends when a page holds no content
        /// activities. Modified actions come back ordered by activity id, and deletions come back
        /// in the order they were collected.
        /// </summary>
        public async Task<DeltaActivityExtractModel> ExtractActivities(long startActivityId)
        {
            var deletedActions = new List<DeleteContentActionModel>();
            // Keyed by content GUID, so a later activity replaces an earlier one for the same
            // item, along with its ActivityId.
            var modifiedActionDict = new Dictionary<Guid, ModifiedContentActionModel>();
            var latestActivityId = startActivityId;
            // Remembers the previous activity for each content version, keyed by GUID and WorkID,
            // so the status a new action made obsolete can be worked out.
            var processedChangeLogDict = new Dictionary<string, Activity>();
            var query = new ActivityQuery
            {
                ActivityType = "Content",
                FromActivity = latestActivityId + 1,
                Order = ActivityOrder.Chronological,
                MaxResults = 100
            };

            IEnumerable<ContentActivity> activities;
            while ((activities = (await _changeLogQueryService.ListActivitiesAsync(query)).OfType<ContentActivity>()).Any())
            {
                foreach (ContentActivity activity in activities)
                {
                    // Advanced for every activity, including ignored ones, so the next page starts
                    // after all of them.
                    latestActivityId = activity.ID;

                    switch (activity)
                    {
                        // Each deleted identity becomes a hard-deleted action, and any pending
                        // modification for the activity's own GUID is dropped.
                        case ContentDeletedItemsActivity childrenDeleteActivity:

                            deletedActions.AddRange(childrenDeleteActivity.DeletedIdentities
                                .Select(contentGuid => new DeleteContentActionModel(
                                    activity.ID,
                                    contentGuid,
                                    hardDeleted: true)));

                            modifiedActionDict.Remove(childrenDeleteActivity.ContentGuid);

                            break;

                        // One delete action carrying the removed language.
                        case ContentDeleteLanguageActivity activityLang:
                            deletedActions.Add(new DeleteContentActionModel(
                                    activity.ID,
                                    activityLang.ContentGuid,
                                    null, activityLang.Language,
                                    null,
                                    true)
                            );
                            break;

                        // Carries the WorkID of the removed version, so only that version is
                        // deleted.
                        case ContentDeleteVersionActivity deleteVersionActivity:
                            deletedActions.Add(new DeleteContentActionModel(
                                    activity.ID,
                                    deleteVersionActivity.ContentGuid,
                                    deleteVersionActivity.ContentLink.WorkID,
                                    null,
                                    null,
                                    true)
                            );
                            break;

                        // A plain delete produces no action and, being matched here, never reaches
                        // the default branch.
                        case ContentDeleteActivity _:
                            break;

                        // The item and each of its current descendants, resolved to GUIDs through
                        // the permanent link mapper, get delete actions. Their pending
                        // modifications are dropped, so a save followed by trashing in the same
                        // run is not indexed.
                        case ContentMoveActivity _ when IsMoveToTrash(activity):
                            deletedActions.Add(new DeleteContentActionModel(
                                activity.ID,
                                activity.ContentGuid));

                            var descendents = _contentLoader.GetDescendents(activity.ContentLink);

                            var pageAndBlocks = _permanentLinkMapper.Find(descendents)
                                .Select(m => m.Guid)
                                .ToList();

                            deletedActions.AddRange(pageAndBlocks
                                .Select(contentGuid => new DeleteContentActionModel(
                                    activity.ID,
                                    contentGuid)));

                            modifiedActionDict.Remove(activity.ContentGuid);

                            foreach (var guid in pageAndBlocks)
                                modifiedActionDict.Remove(guid);
                            break;

                        // Cancels earlier delete actions for the item and its descendants, and
                        // queues them all as modified under this activity's id.
                        case ContentMoveActivity _ when IsRestoreFromTrash(activity):

                            deletedActions.RemoveAll(x => x.ContentGuid == activity.ContentGuid);

                            var relocatedContents = _permanentLinkMapper.Find(_contentLoader.GetDescendents(activity.ContentLink))
                                .ToList();

                            modifiedActionDict[activity.ContentGuid] = new ModifiedContentActionModel(activity.ID, activity.ContentLink);

                            foreach (var child in relocatedContents)
                            {
                                deletedActions.RemoveAll(x => x.ContentGuid == child.Guid);
                                modifiedActionDict[child.Guid] = new ModifiedContentActionModel(activity.ID, child.ContentReference);
                            }
                            break;

                        // Handles all remaining activities, such as publishes, saves and moves
                        // within the tree.
                        default:
                            if (CanSync(activity))
                            {
                                modifiedActionDict[activity.ContentGuid] = new ModifiedContentActionModel(activity.ID, activity.ContentLink);
                            }

                            // For example, WorkID 5 on a given GUID yields the key "<guid>_5", so
                            // each version has its own history.
                            var key = $"{activity.ContentGuid}_{activity.ContentLink.WorkID}";
                            processedChangeLogDict.TryGetValue(key, out var prevActivity);
                            // The first activity seen for a version has no previous entry, so null
                            // is passed.
                            var obsoletedVersionStatus = GetObsoletedVersionStatus(activity, prevActivity as ContentActivity);
                            if (obsoletedVersionStatus.HasValue)
                            {
                                deletedActions.Add(new DeleteContentActionModel(
                                    activity.ID,
                                    activity.ContentGuid,
                                    activity.ContentLink.WorkID,
                                    activity.Language,
                                    obsoletedVersionStatus));
                            }
                            // Stored even when CanSync is false, so the version's history stays
                            // complete in PublishedOnly mode.
                            processedChangeLogDict[key] = activity;
                            break;
                    }
                }

                query.FromActivity = latestActivityId + 1;
            }

            return new DeltaActivityExtractModel
            {
                ModifiedContentActions = modifiedActionDict
                    .OrderBy(m => m.Value.ActivityId)
                    .Select(m => m.Value)
                    .ToList(),
                DeletedContentActions = deletedActions
            };
        }
        /// <summary>
        /// A null sequence counts as an error. Only ValueResponse&lt;StreamResponse&gt; items with
        /// Result.Failure count; other response types are ignored, and an empty sequence yields
        /// false.
        /// </summary>
        public static bool HasErrorFromRequest(IEnumerable<Response>? responses)
        {
            return responses is null || responses.OfType<ValueResponse<StreamResponse>>()
                .Any(t => t.Result == Result.Failure);
        }

        /// <summary>
        /// The response is wrapped in an array, so a null response is filtered out by OfType and is
        /// not treated as an error.
        /// </summary>
        private static bool HasErrorFromRequest(Response response)
        {
            return HasErrorFromRequest(new[] { response });
        }

        /// <summary>
        /// A trash move is a Move whose new parent is the waste basket.
        /// </summary>
        private static bool IsMoveToTrash(ContentActivity activity)
        {
            return activity is ContentMoveActivity contentMoveActivity
                && contentMoveActivity.ActionType == ContentActionType.Move
                && contentMoveActivity.NewParent == ContentReference.WasteBasket;
        }

        /// <summary>
        /// A restore is a Move whose old parent is the waste basket.
        /// </summary>
        private static bool IsRestoreFromTrash(ContentActivity activity)
        {
            return activity is ContentMoveActivity contentMoveActivity
                && contentMoveActivity.ActionType == ContentActionType.Move
                && contentMoveActivity.OldParent == ContentReference.WasteBasket;
        }

        /// <summary>
        /// Publish always syncs. Draft-like actions sync unless the mode is PublishedOnly, a Move
        /// syncs only when it does not go into the trash, and every other action type returns
        /// false.
        /// </summary>
        private bool CanSync(ContentActivity activity)
        {
            if (activity.ActionType == ContentActionType.Publish)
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
                case ContentActionType.Schedule:
                    return _queryOption.Value.ContentVersionSyncMode != ContentVersionSyncMode.PublishedOnly;
                default:
                    return activity.ActionType == ContentActionType.Move && !IsMoveToTrash(activity);
            }
        }

        /// <summary>
        /// Finds content that references the link, excluding dependencies, and expands each
        /// distinct referencing owner into its content versions for the configured sync mode.
        /// </summary>
        private List<ContentReference> GetReferencesToContent(ContentReference contentLink)
        {
            var referencingContents = _contentRepository.GetReferencesToContent(contentLink, Includes.ContentExcludeDependencies)
                .Distinct()
                .SelectMany(m => _contentVersionRepository.GetContentVersions(m.OwnerID, _queryOption.Value.ContentVersionSyncMode)).ToList();

            return referencingContents;
        }

        /// <summary>
        /// Sends one request per batch of up to MaxBatchSize items and stops after the first
        /// failing response, which is still included. An empty input sends nothing and returns an
        /// empty list.
        /// </summary>
        private async Task<List<Response>> DeleteByAsync<TModel>(IEnumerable<TModel> items, Func<IList<TModel>, CancellationToken, Task<Response>> action, CancellationToken cancellationToken)
        {
            var responses = new List<Response>();

            var batch = new BatchBuilder<TModel, TModel>(items, _ => true, a => a, _queryOption.Value.MaxBatchSize);

            IList<TModel> nextItems;
            while ((nextItems = batch.GetNextItems()).Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var response = await action.Invoke(nextItems, cancellationToken);

                responses.Add(response);

                if (HasErrorFromRequest(response))
                    break;
            }

            return responses;
        }

        /// <summary>
        /// Calls the indexer's DeleteAsync overload for status-based models.
        /// </summary>
        private Task<List<Response>> DeleteByStatusAsync(IEnumerable<DeleteItemModel> items, CancellationToken cancellationToken)
        {
            return DeleteByAsync(items, (list, token) => _contentIndexer.DeleteAsync(list, token), cancellationToken);
        }

        /// <summary>
        /// Calls the indexer's DeleteAsync overload for path-based models.
        /// </summary>
        private Task<List<Response>> DeleteByPathAsync(IEnumerable<DeleteByPathModel> items, CancellationToken cancellationToken)
        {
            return DeleteByAsync(items, (list, token) => _contentIndexer.DeleteAsync(list, token), cancellationToken);
        }

        /// <summary>
        /// Picks the version status to delete from the index for this content version, based on the
        /// new action and the version's previous action. For example, CheckIn after Save gives
        /// CheckedOut, CheckIn with no prior activity gives AwaitingApproval, and Schedule after
        /// anything but Save gives Rejected.
        /// </summary>
        private static VersionStatus? GetObsoletedVersionStatus(ContentActivity activity, ContentActivity? previousActivity)
        {
            switch (activity.ActionType)
            {
                case ContentActionType.CheckIn:
                case ContentActionType.Reject:
                    if (previousActivity != null)
                    {
                        switch (previousActivity.ActionType)
                        {
                            case ContentActionType.Save:
                                return VersionStatus.CheckedOut;
                            case ContentActionType.Reject:
                                return VersionStatus.Rejected;
                        }
                    }

                    return VersionStatus.AwaitingApproval;
                case ContentActionType.Publish:
                    // The status the version had before publishing is returned, unless it was
                    // already Published.
                    if (activity is ContentPublishActivity contentPublishActivity)
                    {
                        return contentPublishActivity.PreviousStatus == VersionStatus.Published
                            ? null
                            : contentPublishActivity.PreviousStatus;
                    }
                    // A Publish that is not a ContentPublishActivity yields null.
                    break;

                case ContentActionType.Schedule:
                    if (previousActivity?.ActionType != ContentActionType.Save)
                        return VersionStatus.Rejected;
                    else
                        return VersionStatus.CheckedOut;

                // RequestApproval with no previous activity, or after any other action, yields
                // null.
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
