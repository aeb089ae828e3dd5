/*
 * Turns the content activity log into delta work for the search index and then carries that work
 * out. ExtractActivities pages through activities oldest first. It gathers modifications keyed by
 * content reference, delete actions and content type changes, and lets later activities cancel or
 * replace earlier ones. Index expands the modifications into content references and sends them to
 * the indexer. DeleteAsync splits the deletions into by-status and by-path groups and sends them
 * in batches. Both report the step outcome on the synchronization context and return the last
 * activity id on success, or 0 when any response is an error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Framework;
using EPiServer.Web;
using Microsoft.Extensions.Logging;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Job.Internal;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using Dalnonix.ContentGraph.Cms.Services;
using Dalnonix.Query.Base.Api.Responses;
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
    internal sealed class DeltaSynchronizationJobService
    {
        /// <summary>
        /// Action codes of ContentTypeActivity that ExtractActivities matches: the modified code
        /// records the type name, while the deleted code only sets a flag.
        /// </summary>
        private const int ContentTypeModifiedAction = 1;
        private const int ContentTypeDeletedAction = 3;

        private readonly IContentLoader _contentLoader;
        private readonly IActivityQueryService _changeLogQueryService;
        private readonly IReferenceResolver _referenceResolver;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly IContentIndexer _contentIndexer;
        private readonly IGraphSynchronizationContextAccessor _graphSynchronizationContextAccessor;
        /// <summary>
        /// Supplies ContentVersionSyncMode, SyncReferencingContents, MaxBatchSize and
        /// PreventFieldCollision, read through Value at each use.
        /// </summary>
        private readonly IOptions<QueryOptions> _queryOption;
        #region Constructor

        public DeltaSynchronizationJobService(IContentLoader contentLoader,
            IActivityQueryService changeLogQueryService,
            IReferenceResolver referenceResolver,
            IContentVersionRepository contentVersionRepository,
            IPermanentLinkMapper permanentLinkMapper,
            IOptions<QueryOptions> options,
            IContentIndexer contentIndexer,
            IGraphSynchronizationContextAccessor graphSynchronizationContextAccessor)
        {
            _contentLoader = contentLoader;
            _changeLogQueryService = changeLogQueryService;
            _referenceResolver = referenceResolver;
            _contentVersionRepository = contentVersionRepository;
            _permanentLinkMapper = permanentLinkMapper;
            _queryOption = options;
            _contentIndexer = contentIndexer;
            _graphSynchronizationContextAccessor = graphSynchronizationContextAccessor;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the id of the last activity together with the indexer responses. When any
        /// response is an error, the id is replaced by 0 and the content step on the context is
        /// marked Failed.
        /// </summary>
        public async Task<(long, Response[])> Index(List<ModifiedContentActivityModel> activities, CancellationToken cancellationToken = default)
        {
            // An empty list finishes the content step as Completed without calling the indexer.
            if (activities.Count == 0)
            {
                _graphSynchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                    ?.FinishContentStep(GraphSynchronizationStepStatus.Completed);
                return (0, Array.Empty<Response>());
            }

            // The sequence is lazy, so version and reference lookups run while IndexAsync
            // enumerates it. Distinct drops references that several activities, or a referencing
            // item, produce more than once.
            var referenceContents = GetReferencesFromActivities(activities).Distinct();
            var responses = (await _contentIndexer.IndexAsync(referenceContents, true, cancellationToken)).ToArray();

            if (responses.Any(ContentIndexingJobBase.IsErrorIndexingRequest))
            {
                _graphSynchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                    ?.FinishContentStep(GraphSynchronizationStepStatus.Failed);
                return (0, responses);
            }

            _graphSynchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()
                ?.FinishContentStep(GraphSynchronizationStepStatus.Completed);
            // ExtractActivities orders ModifiedContentActions by ActivityId, so for that list the
            // last entry carries the highest id.
            return (activities.Last().ActivityId, responses);
        }

        /// <summary>
        /// Iterator that yields, for each activity, either its own reference or every version the
        /// repository lists under the configured sync mode. The same choice is then applied to each
        /// item that references the activity's content.
        /// </summary>
        internal IEnumerable<ContentReference> GetReferencesFromActivities(List<ModifiedContentActivityModel> activities)
        {
            foreach (var activity in activities)
            {
                if (activity.IncludeAllVersions)
                {
                    foreach (var version in _contentVersionRepository.List(activity.ContentLink, _queryOption.Value.ContentVersionSyncMode))
                    {
                        yield return version.ContentLink;
                    }
                }
                else
                {
                    yield return activity.ContentLink;
                }

                // Referencing items are added only when both the global option and the activity's
                // flag are set.
                if (!_queryOption.Value.SyncReferencingContents || !activity.IncludeReferencedContent) continue;

                var referencedContents = _referenceResolver.GetReferencing(activity.ContentLink, 3);
                foreach (var referencedContent in referencedContents)
                {
                    if (activity.IncludeAllVersions)
                    {
                        foreach (var version in _contentVersionRepository.List(referencedContent, _queryOption.Value.ContentVersionSyncMode))
                        {
                            yield return version.ContentLink;
                        }
                    }
                    else
                    {
                        yield return referencedContent;
                    }
                }
            }
        }

        /// <summary>
        /// Sends every deletion and returns the last action's activity id, or 0 if any batch
        /// failed. The deletion step on the delta context is finished as Completed or Failed
        /// accordingly.
        /// </summary>
        public async Task<DeltaSynchronizationResult> DeleteAsync(List<DeleteContentActionModel> actionModels, CancellationToken cancellationToken = default)
        {
            // An empty list returns at once, without touching the synchronization context.
            if (actionModels.Count == 0)
            {
                return new(0, Array.Empty<Response>());
            }

            var deltaIndexingSerializationContext = _graphSynchronizationContextAccessor.GetContext<DeltaIndexingGraphSynchronizationContext>();

            // Actions carrying a version status are deleted by status; a missing language becomes
            // an empty string here. Distinct collapses entries that compare equal.
            var itemsByStatus = actionModels.Where(m => m.VersionStatus.HasValue)
                .Select(m => new DeleteItemModel(m.ContentGuid, m.WorkId, m.Language?.Name ?? string.Empty, m.VersionStatus!.Value, m.HardDeleted))
                .Distinct();

            // Actions without a version status go to path deletion, keeping a null language and
            // the collision setting from the options.
            var itemsByPath = actionModels
                .Where(m => !m.VersionStatus.HasValue)
                .Select(m => new DeleteByPathModel(m.ContentGuid, m.WorkId, m.Language?.Name, m.HardDeleted, _queryOption.Value.PreventFieldCollision))
                .Distinct();

            // The two groups run one after the other. Path deletion still runs when a status batch
            // returned an error, and the combined responses decide the outcome.
            var deleteByStatus = await DeleteByStatusAsync(itemsByStatus, deltaIndexingSerializationContext, cancellationToken);
            var deleteByPath = await DeleteByPathAsync(itemsByPath, deltaIndexingSerializationContext, cancellationToken);

            var responses = deleteByStatus.Concat(deleteByPath).ToArray();

            if (responses.Any(ContentIndexingJobBase.IsErrorIndexingRequest))
            {
                deltaIndexingSerializationContext?.FinishContentDeletionStep(GraphSynchronizationStepStatus.Failed);
                return new(0, responses);
            }

            deltaIndexingSerializationContext?.FinishContentDeletionStep(GraphSynchronizationStepStatus.Completed);
            return new(actionModels.Last().ActivityId, responses);
        }

        /// <summary>
        /// Reads activities after startActivityId within the given time window and folds them into
        /// a DeltaActivityExtractModel. Because later activities override earlier ones, the order
        /// of processing matters: for example, a version that is published and then deleted ends up
        /// with only a delete action.
        /// </summary>
        public async Task<DeltaActivityExtractModel> ExtractActivities(long? startActivityId, DateTime createdAfter, DateTime createdBefore)
        {
            var deleteContentActions = new List<DeleteContentActionModel>();
            var isContentTypeDeleted = false;
            var changedContentTypes = new List<string>();
            // Keyed by content reference, so a later activity for the same reference replaces the
            // earlier entry and its activity id.
            var modifiedContentActions = new Dictionary<ContentReference, ModifiedContentActivityModel>(ContentReferenceComparer.Default);
            var lastProcessedActivityId = startActivityId;
            // Keyed by "guid_workId", this holds the most recent activity seen for each version.
            // GetObsoletedVersionStatus uses it to learn what status that version had before.
            var processedActivities = new Dictionary<string, Activity>();

            // With a null startActivityId, the lifted addition gives null, so the query carries no
            // starting id.
            var query = new ActivityQuery
            {
                FromActivity = lastProcessedActivityId + 1,
                CreatedAfter = createdAfter,
                CreatedBefore = createdBefore,
                Order = ActivityOrder.OldestFirst,
                MaxResults = 100
            };

            var currentActivities = await _changeLogQueryService.ListActivitiesAsync(query);
            // Pages of up to 100 are fetched until a page comes back empty, each time starting
            // just past the last id seen.
            while (currentActivities.Any())
            {
                foreach (var activity in currentActivities)
                {
                    // The cursor advances before the switch, so kinds that are skipped or ignored
                    // still move it forward.
                    lastProcessedActivityId = activity.ID;

                    switch (activity)
                    {
                        case ContentTypeActivity typeActivity when typeActivity.Action == ContentTypeDeletedAction:
                            isContentTypeDeleted = true;
                            break;
                        case ContentTypeActivity { Action: ContentTypeModifiedAction } typeActivity:
                            changedContentTypes.Add(typeActivity.Name);
                            break;
                        // A permanent deletion produces hard deletes for every listed guid. It
                        // also drops any pending modification of those items, so they are not
                        // indexed again.
                        case ContentDeletedItemsActivity { DeletedIdentities: var deletedIdentities }:
                            deleteContentActions.AddRange(deletedIdentities.Select(contentGuid => new DeleteContentActionModel(activity.ID, contentGuid, hardDeleted: true)));
                            foreach (var keyValue in modifiedContentActions.Where(kv => deletedIdentities.Contains(kv.Value.ContentGuid)).ToList())
                            {
                                modifiedContentActions.Remove(keyValue.Key);
                            }
                            break;
                        case ContentDeleteLanguageActivity deleteLanguageActivity:
                            // Removing a language yields a hard delete limited to that language.
                            deleteContentActions.Add(new(activity.ID, deleteLanguageActivity.ContentGuid, language: deleteLanguageActivity.Language, hardDeleted: true));
                            break;
                        case ContentDeleteVersionActivity deleteVersionActivity:
                            // Deleting a version cancels a pending modification for that exact
                            // reference and adds a hard delete for its WorkID.
                            modifiedContentActions.Remove(deleteVersionActivity.ContentLink);
                            deleteContentActions.Add(new(activity.ID, deleteVersionActivity.ContentGuid, deleteVersionActivity.ContentLink.WorkID, hardDeleted: true));
                            break;
                        case ContentDeleteActivity:
                            // continue skips the rest of the loop body for this activity; only the
                            // cursor update above applies.
                            continue;
                        case ContentMoveActivity moveActivity:
                            // Moving to the waste basket yields soft delete actions, with no work
                            // id, language or status, for the item and each descendant found at
                            // that moment. Their pending modifications are then removed.
                            if (IsMoveToTrash(moveActivity))
                            {
                                deleteContentActions.Add(new(moveActivity.ID, moveActivity.ContentGuid));
                                var descendents = _contentLoader.GetDescendents(moveActivity.ContentLink);
                                var childrenGuids = _permanentLinkMapper.Find(descendents).Select(m => m.Guid).ToList();
                                deleteContentActions.AddRange(childrenGuids.Select(contentGuid => new DeleteContentActionModel(moveActivity.ID, contentGuid)));
                                {
                                    foreach (var keyValue in modifiedContentActions.Where(kv => childrenGuids.Contains(kv.Value.ContentGuid) || kv.Value.ContentGuid == moveActivity.ContentGuid).ToList())
                                    {
                                        modifiedContentActions.Remove(keyValue.Key);
                                    }
                                }
                            }
                            else if (IsRestoreFromTrash(moveActivity))
                            {
                                // A restore first removes earlier trash deletes for the item and
                                // each descendant. It then queues each of them with both flags
                                // true, so all versions and referencing items get reindexed.
                                deleteContentActions.RemoveAll(x => IsTrashDelete(x, moveActivity.ContentGuid));
                                var descendents = _contentLoader.GetDescendents(moveActivity.ContentLink);
                                var children = _permanentLinkMapper.Find(descendents).ToList();
                                modifiedContentActions[moveActivity.ContentLink] = new(activity.ID, moveActivity.ContentLink, moveActivity.ContentGuid, true, true);
                                foreach (var child in children)
                                {
                                    deleteContentActions.RemoveAll(x => IsTrashDelete(x, child.Guid));
                                    modifiedContentActions[child.ContentReference] = new(activity.ID, child.ContentReference, child.Guid, true, true);
                                }
                            }

                            break;
                        case ContentActivity contentActivity:
                            // Publishes are queued with both flags true, and other syncable
                            // actions with both false. The obsolete-version check below runs even
                            // when CanSync rejects the activity.
                            if (CanSync(contentActivity))
                            {
                                modifiedContentActions[contentActivity.ContentLink] = new(activity.ID, contentActivity.ContentLink, contentActivity.ContentGuid, contentActivity is ContentPublishActivity, contentActivity is ContentPublishActivity);
                            }

                            // Example: Created and then CheckedIn for the same guid and WorkID 5
                            // share the key "guid_5". The CheckedIn call then sees Created as its
                            // predecessor and marks the CheckedOut entry of that version for
                            // deletion.
                            var refId = $"{contentActivity.ContentGuid}_{contentActivity.ContentLink.WorkID}";
                            processedActivities.TryGetValue(refId, out var previousVersion);
                            var obsoletedVersion = GetObsoletedVersionStatus(contentActivity, previousVersion as ContentActivity);

                            if (obsoletedVersion.HasValue)
                            {
                                deleteContentActions.Add(new(activity.ID, contentActivity.ContentGuid, contentActivity.ContentLink.WorkID,
                                    contentActivity.Language, obsoletedVersion.Value));
                            }

                            // Recorded after the check, so the next activity on this version
                            // compares against this one.
                            processedActivities[refId] = activity;
                            break;
                    }
                }

                // Later pages hold every activity kind, as the first page does.
                query.FromActivity = lastProcessedActivityId + 1;
                currentActivities = await _changeLogQueryService.ListActivitiesAsync(query);
            }

            // LastProcessedActivityId becomes 0 when no start id was given and no activity was
            // read. Modifications are returned sorted by activity id.
            return new DeltaActivityExtractModel
            {
                ContentTypeDeleted = isContentTypeDeleted,
                ChangedContentTypes = changedContentTypes,
                LastProcessedActivityId = lastProcessedActivityId.GetValueOrDefault(),
                ModifiedContentActions = modifiedContentActions.OrderBy(m => m.Value.ActivityId).Select(m => m.Value).ToList(),
                DeletedContentActions = deleteContentActions
            };
        }

        /// <summary>
        /// Matches only the plain delete produced by a move to trash: same guid, zero work id, no
        /// language, no status and not hard deleted. Hard deletes and version deletes therefore
        /// survive a restore.
        /// </summary>
        private static bool IsTrashDelete(DeleteContentActionModel model, Guid contentGuid)
        {
            return model.ContentGuid == contentGuid && model.WorkId == default && model.Language == null && !model.VersionStatus.HasValue &&
                   model.HardDeleted != true;
        }

        /// <summary>
        /// True only for a ContentMoveActivity whose new parent is the waste basket;
        /// IsRestoreFromTrash checks the old parent in the same way.
        /// </summary>
        private static bool IsMoveToTrash(ContentActivity activity)
        {
            return activity.ActionType == ContentActionType.Moved && activity is ContentMoveActivity moveActivity && moveActivity.NewParent == ContentReference.WasteBasket;
        }

        private static bool IsRestoreFromTrash(ContentActivity activity)
        {
            return activity.ActionType == ContentActionType.Moved && activity is ContentMoveActivity moveActivity && moveActivity.OldParent == ContentReference.WasteBasket;
        }

        /// <summary>
        /// Publishes always sync. Draft-stage actions sync unless the mode is PublishedOnly, and
        /// moves sync unless they go to the trash; any other action type is not queued.
        /// </summary>
        private bool CanSync(ContentActivity activity)
        {
            if (activity.ActionType == ContentActionType.Published)
            {
                return true;
            }

            switch (activity.ActionType)
            {
                case ContentActionType.CheckedIn:
                case ContentActionType.CheckedOut:
                case ContentActionType.Created:
                case ContentActionType.Rejected:
                case ContentActionType.DelayedPublish:
                case ContentActionType.RequestedApproval:
                    return _queryOption.Value.ContentVersionSyncMode != ContentVersionSyncMode.PublishedOnly;
                default:
                    return activity.ActionType == ContentActionType.Moved && !IsMoveToTrash(activity);
            }
        }

        /// <summary>
        /// Splits items into batches of at most MaxBatchSize, accepting every item unchanged. Each
        /// batch is sent in turn, and the first error response stops the loop, leaving the
        /// remaining items unsent. The returned list holds one response per batch sent.
        /// </summary>
        private async Task<List<Response>> DeleteByAsync<TModel>(IEnumerable<TModel> items, Func<IList<TModel>, CancellationToken, Task<Response>> action, DeltaIndexingGraphSynchronizationContext deltaIndexingSerializationContext, CancellationToken cancellationToken)
        {
            var responses = new List<Response>();

            var batch = new BatchBuilder<TModel, TModel>(items, _ => true, a => a, _queryOption.Value.MaxBatchSize);
            IList<TModel> itemsByPath;
            while ((itemsByPath = batch.GetNextItems()).Count > 0)
            {
                // Cancellation is checked before each batch, so a batch already sent is never
                // interrupted here.
                cancellationToken.ThrowIfCancellationRequested();
                var deleteBatch = new ContentSynchronizationBatch(itemsByPath.Count);
                // The batch is registered on the context before the call, and its response is
                // attached afterwards so the context can report per-batch status.
                deltaIndexingSerializationContext?.AddContentDeletionBatch(deleteBatch);
                var response = await action(itemsByPath, cancellationToken);
                deleteBatch.Response = response;
                responses.Add(response);

                if (ContentIndexingJobBase.IsErrorIndexingRequest(response)) break;
            }
            return responses;
        }

        /// <summary>
        /// The model type selects the matching DeleteAsync overload; DeleteByPathAsync does the
        /// same for path models.
        /// </summary>
        private Task<List<Response>> DeleteByStatusAsync(IEnumerable<DeleteItemModel> items, DeltaIndexingGraphSynchronizationContext deltaIndexingSerializationContext, CancellationToken cancellationToken)
        {
            return DeleteByAsync(items, _contentIndexer.DeleteAsync, deltaIndexingSerializationContext, cancellationToken);
        }

        private Task<List<Response>> DeleteByPathAsync(IEnumerable<DeleteByPathModel> items, DeltaIndexingGraphSynchronizationContext deltaIndexingSerializationContext,
            CancellationToken cancellationToken)
        {
            return DeleteByAsync(items, _contentIndexer.DeleteAsync, deltaIndexingSerializationContext, cancellationToken);
        }
        /// <summary>
        /// Returns the status of the version entry that the current activity makes stale, or null
        /// when nothing should be removed.
        /// </summary>
        private static VersionStatus? GetObsoletedVersionStatus(ContentActivity activity, ContentActivity previousActivity)
        {

            switch (activity.ActionType)
            {
                // Check-in or rejection replaces a CheckedOut entry after a create, or a Rejected
                // entry after a rejection. In every other case, including no earlier activity, it
                // replaces an AwaitingApproval entry.
                case ContentActionType.CheckedIn:
                case ContentActionType.Rejected:
                    if (previousActivity != null)
                    {
                        switch (previousActivity.ActionType)
                        {
                            case ContentActionType.Created:
                                return VersionStatus.CheckedOut;
                            case ContentActionType.Rejected:
                                return VersionStatus.Rejected;
                        }
                    }

                    return VersionStatus.AwaitingApproval;
                case ContentActionType.Published when activity is ContentPublishActivity publishActivity:
                    // Publishing removes the version's previous status entry, unless that status
                    // was already Published.
                    return publishActivity.PreviousStatus == VersionStatus.Published ? null : publishActivity.PreviousStatus;
                case ContentActionType.RequestedApproval:
                    // Requesting approval replaces a CheckedOut entry after a check-out, and
                    // otherwise a Rejected entry, including when there is no earlier activity.
                    return previousActivity?.ActionType == ContentActionType.CheckedOut ? VersionStatus.CheckedOut : VersionStatus.Rejected;
                case ContentActionType.DelayedPublish:
                    // A delayed publish maps the previous CheckedOut, Rejected or CheckedIn action
                    // to the same status. Any other previous action, or none, falls through to
                    // null.
                    switch (previousActivity?.ActionType)
                    {
                        case ContentActionType.CheckedOut:
                            return VersionStatus.CheckedOut;
                        case ContentActionType.Rejected:
                            return VersionStatus.Rejected;
                        case ContentActionType.CheckedIn:
                            return VersionStatus.CheckedIn;
                    }

                    break;
            }
            return null;
        }
        #endregion
    }
}
