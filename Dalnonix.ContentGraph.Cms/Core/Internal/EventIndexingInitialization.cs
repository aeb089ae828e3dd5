/*
 * Turns content management events into queued work on the event indexer: content references to
 * index, index entries to delete, and refreshes of content types and site definitions. Initialize
 * resolves services and attaches every handler through MakeEventHandler, which checks the enable
 * option, opens a logging scope and creates a synchronization context when none exists. Paired
 * before/after handlers share state through the event args' Items dictionary: the "-ing" handler
 * gathers data while the content still exists and the "-ed" handler queues it. RunTask runs each
 * piece of work either inline or on the task runner. A per-request HttpContext flag records a
 * move, and later save events in that request then send their work through the event hub.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Cms.Shell;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Query.Base;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// The module dependency makes the CMS core initialization run before this module, so the
    /// services located in ResolveDependencies are already registered.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.Initialization.CmsCoreInitialization))]
    public class EventIndexingInitialization : IConfigurableModule, IInitializableModule
    {
        /// <summary>
        /// Injected&lt;T&gt; fields are resolved through the service locator whenever .Service is
        /// read, unlike the plain fields below, which are assigned once in ResolveDependencies.
        /// </summary>
        private readonly Injected<EventIndexingOptions> _eventIndexingOptions;
        private readonly Injected<ILoggingSender> _loggingSender;
        private readonly Injected<IOptions<QueryOptions>> _queryOption;
        private readonly Injected<IContentProviderManager> _contentProviderManager;
        private readonly Injected<IPermanentLinkMapper> _permanentLinkMapper;
        private readonly Injected<ContentApiOptions> _contentApiOptions;
        private readonly Injected<IPublishedStateAssessor> _publishedStateAssessor;
        private readonly Injected<IContentConverterResolver> _contentConverterResolver;
        private readonly Injected<IContentTypeRepository> _contentTypeRepository;
        private readonly Injected<ISmoothDeployJobStore> _smoothDeployJobStore;
        private readonly Injected<IReferenceResolver> _referenceResolver;

        /// <summary>
        /// Assigned in ResolveDependencies during Initialize and null before that; no handler is
        /// attached until these are set, because RegisterEventHandlersForIndexing runs after
        /// ResolveDependencies.
        /// </summary>
        private IContentEvents _contentEvents;
        private ISiteDefinitionEvents _siteDefinitionEvents;
        private IContentSecurityRepository _contentSecurityRepository;
        private IContentRepository _contentRepository;
        private IContentVersionRepository _contentVersionRepository;
        /// <summary>
        /// Held as an accessor and invoked at each use, so every call obtains the loader from the
        /// container at that moment.
        /// </summary>
        private ServiceAccessor<IContentLoader> _contentLoader;
        private IContentIndexer _contentIndexer;
        private ISiteDefinitionIndexer _siteDefinitionIndexer;
        private IContentTypeIndexer _contentTypeIndexer;
        private ITaskRunner _taskRunner;
        private IContentTypeLoader _contentTypeLoader;
        private ILanguagesResolver _languageResolver;
        private IHttpContextAccessor _httpContextAccessor;
        private ISyncEndpointEvaluator _stackTraceService;
        private IEventIndexingContextAccessor _eventIndexingContextAccessor;
        private IGraphSynchronizationContextAccessor _graphSyncContextAccessor;
        private ILogger<EventIndexingInitialization> _logger;
        private IEventIndexer _eventIndexer;
        private IPrincipalAccessor _principalAccessor;

        /// <summary>
        /// Set at the end of RegisterEventHandlersForIndexing. Uninitialize checks it, so a host
        /// type that skipped registration never tries to detach handlers.
        /// </summary>
        private bool _eventsRegistered;
        /// <summary>
        /// Items key under which the "-ing" delete handlers store their DeleteItemModel list for
        /// the matching "-ed" handler.
        /// </summary>
        private const string IndexIdsToDeleteKey = "indexIdsToDelete";
        /// <summary>
        /// Key in HttpContext.Items, so the flag lives for one request and is visible to every
        /// later event handler in that request.
        /// </summary>
        private const string HasRaisedMoveEventKey = "RaisedMoveEvent";
        /// <summary>
        /// Items key for the IndexValue of content whose language is being deleted; DeleteContent
        /// reads it to find referencing content after the deletion.
        /// </summary>
        private const string IndexIdKey = "IndexId";
        /// <summary>
        /// Items key for the references captured by DeletingContent and re-indexed by
        /// DeletedContent.
        /// </summary>
        private const string ReferenceIndexKey = "ReferenceIndex";
        /// <summary>
        /// Set by CreatedContentLanguage. CheckedOutContent and PublishedContent return early when
        /// they see it on the same Items, so the new language version is not synced twice.
        /// </summary>
        private const string HasRaisedCreatedContentLanguageKey = $"{nameof(EventIndexingInitialization)}::RaisedCreatedContentLanguage";
        /// <summary>
        /// Set by PublishingContent to true or false. SyncContent re-indexes every descendant when
        /// it is true.
        /// </summary>
        private const string HasUrlSegmentChangedKey = "HasUrlSegmentChangedKey";

        /// <summary>
        /// Keeps the link parts and language rather than the ContentReference itself; DeleteContent
        /// rebuilds the reference with ContentReferenceUtils.Create.
        /// </summary>
        private record IndexValue(int Id, int WorkID, string ProviderName, string Language);

        /// <summary>
        /// Stays false until the InitComplete callback registered in Initialize runs. Until then
        /// ContentTypeChanged only records in the flag below that a change happened.
        /// </summary>
        private bool _initComplete = false;
        private bool _contentTypeChangesTriggeredDuringInit;

        /// <summary>
        /// Runs before a single version is removed and records its guid, work id, language and
        /// status while the version can still be loaded. Content that is not IVersionable is
        /// recorded as Published, and the item is marked as a hard delete.
        /// </summary>
        private void DeletingContentVersion(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(DeletingContentVersion), e.ContentLink);

            var content = _contentLoader.Invoke().Get<IContent>(e.ContentLink);
            var status = (content as IVersionable)?.Status ?? VersionStatus.Published;
            e.Items[IndexIdsToDeleteKey] = new List<DeleteItemModel> { new DeleteItemModel(content.ContentGuid, content.ContentLink.WorkID, content.LanguageBranch(), status, true) };
        }

        /// <summary>
        /// Passes the list captured by DeletingContentVersion to DeleteContent, either inline or on
        /// a task depending on RunTask.
        /// </summary>
        private void DeletedContentVersion(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(DeletedContentVersion), e.ContentLink);

            RunTask(() => DeleteContent(e));
        }

        /// <summary>
        /// Upper limit for direct sends. GetMaxItemSendingDocService returns the configured value
        /// only when it is at most this.
        /// </summary>
        const int DefaultMaxItemSendDocService = 20;

        /// <summary>
        /// Only ContentLanguageEventArgs carry the language being removed; any other args type is
        /// ignored.
        /// </summary>
        private void DeletingContentLanguage(object sender, ContentEventArgs e)
        {
            if (e is not ContentLanguageEventArgs args)
            {
                return;
            }

            _logger.EventTriggered(nameof(DeletingContentLanguage), e.ContentLink);

            // Lists the versions of this content in the removed language whose statuses the
            // configured sync mode covers.
            var drafts = _contentVersionRepository
                .List(e.ContentLink, _queryOption.Service.Value.ContentVersionSyncMode, args.Language.Name);

            // The link parts are stored so that, after the deletion, DeleteContent can look up
            // referencing content in the removed language.
            e.Items[IndexIdKey] = new IndexValue(e.ContentLink.ID, e.ContentLink.WorkID, e.ContentLink.ProviderName, args.Language?.Name);
            // ToList forces GetItemsToDelete to run now. Its lazy Select loads each version to
            // read the guid, and that load has to happen before the language is gone.
            var itemsToDelete = GetItemsToDelete(drafts).ToList();

            // GetItemsToDelete leaves HardDeleted at its default, so each item is marked as a hard
            // delete here.
            foreach (var item in itemsToDelete)
            {
                item.HardDeleted = true;
            }

            e.Items[IndexIdsToDeleteKey] = itemsToDelete;
        }

        /// <summary>
        /// Shared by DeletedContentVersion and DeletedContentLanguage. A missing key gives an empty
        /// array and a value of another type gives null; the ?.Any() == true check treats both as
        /// nothing to delete.
        /// </summary>
        private void DeleteContent(ContentEventArgs e)
        {
            var itemsToDelete = e.Items.Contains(IndexIdsToDeleteKey) ? e.Items[IndexIdsToDeleteKey] as IList<DeleteItemModel> : Array.Empty<DeleteItemModel>();

            if (itemsToDelete?.Any() == true)
            {
                _eventIndexer.QueueContentDeleting(itemsToDelete);

                // Only DeletingContentLanguage stores an IndexValue. When one is present, content
                // that referred to the deleted item is re-queued.
                if (e.Items[IndexIdKey] is IndexValue indexValue)
                {
                    if (_queryOption.Service.Value.SyncReferencingContents)
                    {
                        // The reference is rebuilt from the stored id, work id and provider.
                        // Lookups are limited to the deleted language, and the results are queued
                        // through the event hub.
                        var contentReference = ContentReferenceUtils.Create(indexValue.Id, indexValue.WorkID, indexValue.ProviderName);
                        var referencesToContent = GetReferencesToContent(contentReference, indexValue.Language);
                        _eventIndexer.QueueContentIndexing(referencesToContent, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs before content is deleted. Collects every version of the content and of each
        /// deleted descendant, in every used language, whose status the sync mode supports. The
        /// list and the referencing set are both stored in Items for DeletedContent.
        /// </summary>
        private void DeletingContent(object sender, DeleteContentEventArgs e)
        {
            _logger.EventTriggered(nameof(DeletingContent), e.ContentLink);

            // e.Content can be null, in which case the content is loaded from the repository while
            // it still exists.
            var content = e.Content ?? _contentRepository.Get<IContent>(e.ContentLink);
            var itemsToDelete = new List<DeleteItemModel>();
            // Language names from the resolver become CultureInfo values, which are the language
            // filter for the version listings below.
            var usedLanguages = _languageResolver.GetUsedLanguages().Select(x => new CultureInfo(x)).ToList();

            // Predicate shared by both listings; it keeps only versions whose status the
            // configured sync mode supports.
            bool SupportedStatusVersionFilter(ContentVersion version) => _queryOption.Service.Value.ContentVersionSyncMode.IsStatusSupported(version.Status);

            foreach (var contentVersion in _contentVersionRepository.List(e.ContentLink, SupportedStatusVersionFilter, usedLanguages).ToList())
            {
                itemsToDelete.Add(new DeleteItemModel(
                    content.ContentGuid,
                    contentVersion.ContentLink.WorkID,
                    contentVersion.LanguageBranch,
                    contentVersion.Status,
                    true
                ));
            }

            // DeletedDescendents may be null when nothing below the item is deleted.
            if (e.DeletedDescendents != null)
            {
                foreach (var descendent in e.DeletedDescendents)
                {
                    var descendantVersions = _contentVersionRepository.List(descendent, SupportedStatusVersionFilter, usedLanguages).ToList();
                    // Descendants are not loaded, so their guid comes from the permanent link map.
                    // A descendant without a map entry adds no delete items.
                    var permanentLinkMap = _permanentLinkMapper.Service.Find(descendent);

                    if (permanentLinkMap != null)
                    {
                        foreach (var version in descendantVersions)
                        {
                            itemsToDelete.Add(new DeleteItemModel(
                                permanentLinkMap.Guid,
                                version.ContentLink.WorkID,
                                version.LanguageBranch,
                                version.Status,
                                true
                            ));
                        }
                    }
                }
            }

            // The referencing set is computed here, while the content still exists, and handed to
            // DeletedContent through Items.
            if (_queryOption.Service.Value.SyncReferencingContents)
            {
                var id = ContentReferenceUtils.Create(content.ContentLink.ID, content.ContentLink.WorkID, content.ContentLink.ProviderName);
                e.Items[ReferenceIndexKey] = GetReferencesToContent(id);
            }

            e.Items[IndexIdsToDeleteKey] = itemsToDelete;
        }

        /// <summary>
        /// Queues the deletes gathered by DeletingContent, then re-indexes the captured referencing
        /// content through the event hub. When no set was stored, the as-cast yields null and that
        /// step is skipped.
        /// </summary>
        private void DeletedContent(object sender, DeleteContentEventArgs e)
        {
            _logger.EventTriggered(nameof(DeletedContent), e.ContentLink);

            RunTask(() =>
            {
                var itemsToDelete = e.Items.Contains(IndexIdsToDeleteKey) ? e.Items[IndexIdsToDeleteKey] as IList<DeleteItemModel> : Array.Empty<DeleteItemModel>();

                _eventIndexer.QueueContentDeleting(itemsToDelete);

                var referenceIndex = e.Items[ReferenceIndexKey] as IEnumerable<ContentReference>;
                if (referenceIndex != null)
                {
                    _eventIndexer.QueueContentIndexing(referenceIndex, true);
                }
            });
        }

        /// <summary>
        /// Completes a language deletion begun in DeletingContentLanguage; DeleteContent reads both
        /// the item list and the IndexValue.
        /// </summary>
        private void DeletedContentLanguage(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(DeletedContentLanguage), e.ContentLink);

            RunTask(() =>
            {
                DeleteContent(e);
            });
        }

        /// <summary>
        /// Queues removal of one index entry, identified by guid, work id, language and the status
        /// passed in. SyncContent passes the status the version is leaving.
        /// </summary>
        private void HardDeleteContentAsync(IContent content, VersionStatus status)
        {
            var item = new DeleteItemModel(
                content.ContentGuid,
                content.ContentLink.WorkID,
                content.LanguageBranch(),
                status,
                true
            );

            _eventIndexer.QueueContentDeleting(item);
        }

        /// <summary>
        /// Lazy: each enumeration loads the content of every version to read its guid. Callers that
        /// need the result after the content changes must materialize it first.
        /// </summary>
        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<ContentVersion> contentVersions)
        {
            return contentVersions.Select(v => new DeleteItemModel(
                contentGuid: _contentRepository.Get<IContent>(v.ContentLink).ContentGuid,
                workID: v.ContentLink.WorkID,
                language: v.LanguageBranch,
                status: v.Status,
                hardDeleted: null
            ));
        }

        /// <summary>
        /// Only RepositoryEventArgs count as a property definition change; any other args are
        /// ignored.
        /// </summary>
        private void PropertyDefinitionSaved(object sender, EventArgs e)
        {
            if (e is not RepositoryEventArgs)
            {
                return;
            }

            ContentTypeChanged();
        }

        private void ContentTypeDeleted(object sender, ContentTypeEventArgs e) => ContentTypeChanged();

        private void ContentTypeSaved(object sender, ContentTypeEventArgs e) => ContentTypeChanged();

        /// <summary>
        /// While initialization is still running, a change only sets the flag, and the InitComplete
        /// callback later queues a single content type and site definition refresh. After
        /// initialization, the loader cache is cleared so that the queued content type indexing
        /// reads current definitions.
        /// </summary>
        private void ContentTypeChanged()
        {
            if (!_initComplete)
            {
                _contentTypeChangesTriggeredDuringInit = true;

                return;
            }

            // ClearCache exists only on the concrete ContentTypeLoader; other IContentTypeLoader
            // implementations are left as they are.
            if (_contentTypeLoader is ContentTypeLoader contentTypeLoader)
            {
                contentTypeLoader.ClearCache();
            }

            _eventIndexer.QueueContentTypesIndexing();
        }

        /// <summary>
        /// Handles a new language branch only in draft sync mode. It marks the Items so that later
        /// checked-out or published handling of the same save skips, then syncs with
        /// syncLanguageVersions set so that the content's other versions are queued too.
        /// </summary>
        private void CreatedContentLanguage(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(CreatedContentLanguage), e.ContentLink);

            if (!_queryOption.Service.Value.ContentVersionSyncMode.IsSyncDraft())
            {
                return;
            }
            e.Items[HasRaisedCreatedContentLanguageKey] = true;

            // Without a synchronization context of this type the default is the event hub.
            var shouldUseEventHub = _graphSyncContextAccessor
                .GetContext<GraphEventIndexingSynchronizationContext>()?.ShouldUseEventHub ?? true;

            SyncContent(e, shouldUseEventHub, true);
        }

        /// <summary>
        /// Sends through the event hub only when a move was raised earlier in this request;
        /// otherwise the work goes to direct indexing.
        /// </summary>
        private void CheckedInContent(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(CheckedInContent), e.ContentLink);

            var movingRaised = ValidateMovingContentRaised();

            SyncContent(e, movingRaised);
        }

        /// <summary>
        /// Same routing as CheckedInContent: event hub after a move in this request, direct
        /// otherwise.
        /// </summary>
        private void RejectedContent(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(RejectedContent), e.ContentLink);

            var movingRaised = ValidateMovingContentRaised();

            SyncContent(e, movingRaised);
        }

        /// <summary>
        /// Same routing as CheckedInContent: event hub after a move in this request, direct
        /// otherwise.
        /// </summary>
        private void RequestedApproval(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(RequestedApproval), e.ContentLink);
            var movingRaised = ValidateMovingContentRaised();

            SyncContent(e, movingRaised);
        }

        /// <summary>
        /// Syncs a version only when its status is CheckedOut. With content stats enabled it wraps
        /// the sync in an EventIndexingContext keyed by the content id and builds a "CheckedOut"
        /// report afterwards.
        /// </summary>
        private void CheckedOutContent(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(CheckedOutContent), e.ContentLink);

            if (e.Items[HasRaisedCreatedContentLanguageKey] is bool flag && flag)
            {
                return;
            }

            if (_queryOption.Service.Value.EnableContentStats)
            {
                // The id is formatted with the invariant culture so that the context key does not
                // depend on the thread culture. GetReferencesToContent records its timing into
                // this context.
                _eventIndexingContextAccessor.Context = new EventIndexingContext(e.ContentLink.ID.ToString(CultureInfo.InvariantCulture));
            }

            if (e.Content is IVersionable versionableContent && versionableContent.Status == VersionStatus.CheckedOut)
            {
                var movingRaised = ValidateMovingContentRaised();

                SyncContent(e, movingRaised);

                if (!_queryOption.Service.Value.EnableContentStats)
                {
                    return;
                }

                // The report is built after SyncContent returns, and the context is then cleared
                // for the next event.
                _eventIndexingContextAccessor.Context?.BuildReport("CheckedOut");
                _eventIndexingContextAccessor.Context = null;
            }
        }

        /// <summary>
        /// Runs before publishing. It compares the new route segment with the currently published
        /// version in the same language and records the result for SyncContent. On a first publish
        /// nothing is found, no flag is stored, and descendants are not re-indexed.
        /// </summary>
        private void PublishingContent(object sender, ContentEventArgs e)
        {
            if (ContentReference.IsNullOrEmpty(e.ContentLink))
            {
                return;
            }

            _logger.EventTriggered(nameof(PublishingContent), e.ContentLink);

            var content = e.Content;
            // TryGet by guid and language, without a work id, returns the version that is
            // published now rather than the one being published.
            _contentRepository.TryGet<IContent>(content.ContentGuid, CultureInfo.GetCultureInfo(content.LanguageBranch() ?? string.Empty), out var previousPublishedContent);

            if (previousPublishedContent is null)
            {
                return;
            }

            if (e.Content is IRoutable routableContent)
            {
                // Example: a segment changing from "news" to "latest-news" stores true. If the
                // previous version is not IRoutable, the comparison is against null and also
                // stores true.
                e.Items[HasUrlSegmentChangedKey] = routableContent.RouteSegment != (previousPublishedContent as IRoutable)?.RouteSegment;
            }
        }

        /// <summary>
        /// Syncs published content. It uses the event hub when a move happened in this request or
        /// the synchronization context asks for it, and defaults to the hub when there is no
        /// context. Other language versions are synced only when the master language is published.
        /// Failures here are logged locally and sent through the logging sender instead of reaching
        /// the publish call.
        /// </summary>
        private void PublishedContent(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(PublishedContent), e.ContentLink);

            if (e.Items[HasRaisedCreatedContentLanguageKey] is bool flag && flag)
            {
                return;
            }

            if (_queryOption.Service.Value.EnableContentStats)
            {
                _eventIndexingContextAccessor.Context = new EventIndexingContext(e.ContentLink.ID.ToString(CultureInfo.InvariantCulture));
            }

            try
            {
                var movingRaised = ValidateMovingContentRaised();
                var shouldUseEventHub = movingRaised || (_graphSyncContextAccessor
                                                             .GetContext<GraphEventIndexingSynchronizationContext>()?.ShouldUseEventHub ?? true);

                // The last argument tells CalculateContentsToResync to send the content's other
                // published versions directly and the rest through the hub.
                SyncContent(e, shouldUseEventHub, e.Content.IsMasterLanguageBranch(), true);

                if (!_queryOption.Service.Value.EnableContentStats)
                {
                    return;
                }

                _eventIndexingContextAccessor.Context?.BuildReport("Published");
                _eventIndexingContextAccessor.Context = null;
            }
            catch (Exception ex)
            {
                _logger.SyncFailure(ex.Message, ex);
                _loggingSender.Service.Send(LoggingType.Exception, $"Exception: {ex.Message}", ex.StackTrace, LoggingLevel.Error);
            }
        }

        /// <summary>
        /// An access rights change re-indexes the item and all of its descendants, every version
        /// the sync mode covers, through the event hub.
        /// </summary>
        private void ContentSecuritySaved(object sender, ContentSecurityEventArg e)
        {
            _logger.EventTriggered(nameof(ContentSecuritySaved), e.ContentLink);

            RunTask(() =>
            {
                var childrenRecursive = _contentProviderManager.Service.GetChildrenRecursive(e.ContentLink)
                    .Append(e.ContentLink);

                var contentReferences = _contentVersionRepository
                    .List(childrenRecursive, _queryOption.Service.Value.ContentVersionSyncMode)
                    .Select(v => v.ContentLink)
                    .ToList();

                _eventIndexer.QueueContentIndexing(contentReferences, true);
            });
        }

        /// <summary>
        /// Sets the request's move flag synchronously, before RunTask, so that save handlers
        /// running later in the request see it even when this work runs on a task. A move into the
        /// waste basket is handled as a deletion of every collected version; any other move
        /// re-indexes those versions. Referencing content is re-queued in both cases.
        /// </summary>
        private void MovedContent(object sender, ContentEventArgs e)
        {
            _logger.EventTriggered(nameof(MovedContent), e.ContentLink);

            AddHttpContentItemWhenMoveContent();

            RunTask(() =>
            {
                if (e is not MoveContentEventArgs moveEventArgs)
                {
                    return;
                }

                // The moved item's Saved time is applied to every loaded version through
                // UpdateSavedTime.
                var parent = (IChangeTrackable) e.Content;

                // Every descendant plus the moved item itself.
                var contentReferences = new List<ContentReference>(moveEventArgs.Descendents) { moveEventArgs.ContentLink };

                var contentVersions =
                    _contentVersionRepository.List(contentReferences, _queryOption.Service.Value.ContentVersionSyncMode).ToList();

                // Only the ID is compared, so any work id or provider on the target link is
                // ignored.
                if (moveEventArgs.TargetLink.ID == ContentReference.WasteBasket.ID)
                {
                    var itemsToDelete = GetItemsToDelete(contentVersions);
                    _eventIndexer.QueueContentDeleting(itemsToDelete);
                    SyncReferencingContents(contentReferences);
                    return;
                }

                var contents = contentVersions
                    .Select(v => UpdateSavedTime(_contentLoader.Invoke().Get<IContent>(v.ContentLink), parent.Saved))
                    .ToList();

                _eventIndexer.QueueContentIndexing(contents.Select(x => x.ContentLink), true);

                SyncReferencingContents(contentReferences);
            });
        }

        /// <summary>
        /// No-op outside a request. TryAdd keeps the value already present when a second move
        /// happens in the same request.
        /// </summary>
        private void AddHttpContentItemWhenMoveContent()
        {
            var context = _httpContextAccessor.HttpContext;
            if (context == null)
            {
                return;
            }

            context.Items.TryAdd(HasRaisedMoveEventKey, true);
        }

        /// <summary>
        /// Returns false when there is no HttpContext or the key was never set.
        /// </summary>
        private bool ValidateMovingContentRaised()
        {
            var context = _httpContextAccessor.HttpContext;
            return context?.Items[HasRaisedMoveEventKey] as bool? ?? false;
        }

        /// <summary>
        /// Handles a page type conversion of one page or, when recursive, of its whole subtree.
        /// </summary>
        private void PagesConverted(object sender, ConvertedPageEventArgs e) 
        {
            _logger.EventTriggered(nameof(PagesConverted), e.PageLink);

            SyncPageConverted(e);
        }

        /// <summary>
        /// Picks the most recently saved PreviouslyPublished version, or null when the content has
        /// never been replaced by a newer publish.
        /// </summary>
        private IContent GetPreviouslyPublished(IContent content)
        {
            var publishedVersion = _contentVersionRepository.List(content.ContentLink, VersionStatus.PreviouslyPublished)
                .OrderByDescending(x => x.Saved)
                .FirstOrDefault();

            return publishedVersion != null ? _contentLoader.Invoke().Get<IContent>(publishedVersion.ContentLink) : null;
        }

        /// <summary>
        /// Collects the converted page and, when recursive, all of its descendants. It queues every
        /// version the sync mode covers plus, when the option is on, their referencing content,
        /// with duplicates removed and everything sent through the event hub. Errors are caught
        /// inside the task and logged.
        /// </summary>
        private void SyncPageConverted(ConvertedPageEventArgs e)
        {
            RunTask(() =>
            {
                try
                {
                    var allContentReferences = new List<ContentReference> { e.PageLink };
                    if (e.Recursive)
                    {
                        allContentReferences.AddRange(_contentProviderManager.Service.GetChildrenRecursive(e.PageLink));
                    }

                    var contentRefs = allContentReferences
                        .SelectMany(x => _contentVersionRepository.GetContentVersions(x, _queryOption.Service.Value.ContentVersionSyncMode));

                    var referencingContents = Enumerable.Empty<ContentReference>();
                    if (_queryOption.Service.Value.SyncReferencingContents)
                    {
                        referencingContents = allContentReferences
                            .SelectMany(x => GetReferencesToContent(x));
                    }

                    _eventIndexer.QueueContentIndexing(contentRefs.Concat(referencingContents).Distinct(), true);
                }
                catch (Exception ex)
                {
                    _logger.SyncFailure(ex.Message, ex);
                    _loggingSender.Service.Send(LoggingType.Error, $"Exception: {ex.Message}", ex.StackTrace, LoggingLevel.Error);
                }
            });
        }

        /// <summary>
        /// Core sync path for save-related events. Only SaveContentEventArgs carry a status
        /// transition, so other args return. When the next status is supported, the content is
        /// queued, followed by its referencing content and other versions. A flagged URL segment
        /// change then re-indexes descendants, and a draft leaving a synced status has its old
        /// index entry removed. Exceptions are caught inside the task.
        /// </summary>
        private void SyncContent(ContentEventArgs e, bool throughEventHub = true,
            bool syncLanguageVersions = false,
            bool fromPublishedContentEvent = false)
        {
            RunTask(() =>
            {
                try
                {
                    var content = e.Content;
                    if (content == null || e is not SaveContentEventArgs saveEvent)
                    {
                        return;
                    }

                    var statusTransition = saveEvent.Transition;
                    var currentStatus = statusTransition.CurrentStatus;

                    if (ShouldResyncContents(saveEvent))
                    {
                        _eventIndexer.QueueContentIndexing(saveEvent.Content.ContentLink, throughEventHub);

                        ResyncContents(content, throughEventHub, statusTransition, fromPublishedContentEvent,
                            syncLanguageVersions);
                    }

                    if (e.Items[HasUrlSegmentChangedKey] is bool isUrlSegmentUpdated && isUrlSegmentUpdated)
                    {
                        SyncDescendants(e.Content);
                    }

                    // Example: a CheckedOut draft that is checked in has current CheckedOut and
                    // next CheckedIn, so the entry indexed under CheckedOut is deleted while the
                    // CheckedIn one is queued above.
                    if (MustDeleteDrafts(statusTransition))
                    {
                        HardDeleteContentAsync(content, currentStatus);
                    }
                }
                catch (Exception ex)
                {
                    _logger.SyncFailure(ex.Message, ex);
                    _loggingSender.Service.Send(LoggingType.Error, $"Exception: {ex.Message}", ex.StackTrace, LoggingLevel.Error);
                }
            });
        }

        /// <summary>
        /// True when the status the content moves to is one the configured sync mode indexes.
        /// </summary>
        private bool ShouldResyncContents(SaveContentEventArgs saveEvent)
        {
            var statusTransition = saveEvent.Transition;
            return _queryOption.Service.Value.ContentVersionSyncMode.IsStatusSupported(statusTransition.NextStatus);
        }

        /// <summary>
        /// All four conditions must hold. Example: Published to PreviouslyPublished fails the last
        /// check and no delete is queued. A transition that keeps the same status fails the third
        /// check.
        /// </summary>
        private bool MustDeleteDrafts(StatusTransition statusTransition)
        {
            var syncMode = _queryOption.Service.Value.ContentVersionSyncMode;

            return syncMode.IsSyncDraft()
                   && syncMode.IsStatusSupported(statusTransition.CurrentStatus)
                   && statusTransition.CurrentStatus != statusTransition.NextStatus
                   && statusTransition.CurrentStatus != VersionStatus.Published;
        }

        /// <summary>
        /// Referencing content is synced only when the option is on and
        /// ShouldSyncReferencingContent agrees. Other versions are then synced according to
        /// SyncOtherVersions' rules.
        /// </summary>
        private void ResyncContents(IContent content,
            bool throughEventHub,
            StatusTransition statusTransition,
            bool fromPublishedContentEvent,
            bool syncLanguageVersions)
        {
            if (_queryOption.Service.Value.SyncReferencingContents && ShouldSyncReferencingContent(content, statusTransition))
            {
                SyncReferencingContents(throughEventHub, content);
            }

            SyncOtherVersions(statusTransition, _queryOption.Service.Value.ContentVersionSyncMode, throughEventHub, syncLanguageVersions, content, fromPublishedContentEvent);
        }

        /// <summary>
        /// Publishing always qualifies. Non-versionable content always qualifies, and versionable
        /// content qualifies only when it is pending publish.
        /// </summary>
        private static bool ShouldSyncReferencingContent(IContent content, StatusTransition statusTransition)
        {
            if (statusTransition.NextStatus == VersionStatus.Published)
            {
                return true;
            }

            return content is not IVersionable versionable || versionable.IsPendingPublish;
        }

        /// <summary>
        /// Queues the two lists from CalculateContentsToResync on their own channels: direct first,
        /// then the event hub. When publishing in All mode, the previously published version is
        /// also re-indexed unless it is already in the list for the channel chosen by
        /// throughEventHub.
        /// </summary>
        private void SyncOtherVersions(
            StatusTransition statusTransition,
            ContentVersionSyncMode syncMode,
            bool throughEventHub,
            bool syncLanguageVersion,
            IContent content,
            bool fromPublishedContentEvent)
        {
            CalculateContentsToResync(syncLanguageVersion, fromPublishedContentEvent, content,
                out var contentsToSyncDirectly, out var contentsToSyncThroughEventHub);

            if (contentsToSyncDirectly.Length > 0)
            {
                _eventIndexer.QueueContentIndexing(contentsToSyncDirectly, false);
            }

            if (contentsToSyncThroughEventHub.Length > 0)
            {
                _eventIndexer.QueueContentIndexing(contentsToSyncThroughEventHub, true);
            }

            if (statusTransition.NextStatus == VersionStatus.Published 
                && syncMode == ContentVersionSyncMode.All)
            {
                var synchronizedContent = throughEventHub
                    ? contentsToSyncThroughEventHub
                    : contentsToSyncDirectly;

                ResyncPreviouslyPublishedVersion(content, throughEventHub, synchronizedContent);
            }
        }

        /// <summary>
        /// Both arrays stay empty unless language versions are requested. From a publish event, the
        /// content's other published versions go directly. Every other version the sync mode covers
        /// goes through the hub, excluding the current link and anything already in the direct
        /// list. Example: publishing a version that has a second published version and one draft
        /// sends the published one directly and the draft through the hub.
        /// </summary>
        private void CalculateContentsToResync(bool syncLanguageVersions,
            bool fromContentPublishedEvent,
            IContent content,
            out ContentReference[] contentsToSyncDirectly,
            out ContentReference[] contentsToSyncThroughEventHub)
        {
            contentsToSyncDirectly = Array.Empty<ContentReference>();
            contentsToSyncThroughEventHub = Array.Empty<ContentReference>();

            if (!syncLanguageVersions)
            {
                return;
            }

            if (fromContentPublishedEvent)
            {
                contentsToSyncDirectly = _contentVersionRepository
                    .GetPublishedContentVersions(content.ContentLink)
                    .Where(c => !c.Equals(content.ContentLink))
                    .ToArray();
            }

            contentsToSyncThroughEventHub = _contentVersionRepository
                .GetContentVersions(content.ContentLink, _queryOption.Service.Value.ContentVersionSyncMode)
                .Where(c => !c.Equals(content.ContentLink))
                .Except(contentsToSyncDirectly)
                .ToArray();
        }

        /// <summary>
        /// The comparison uses ContentReferenceComparer.Default rather than
        /// ContentReference.Equals, so the match follows that comparer's rules.
        /// </summary>
        private void ResyncPreviouslyPublishedVersion(IContent content, bool throughEventHub, ContentReference[] synchronizedContent)
        {
            var previouslyPublished = GetPreviouslyPublished(content);

            if (previouslyPublished != null &&
                !synchronizedContent.Contains(previouslyPublished.ContentLink, ContentReferenceComparer.Default))
            {
                _eventIndexer.QueueContentIndexing(previouslyPublished.ContentLink, throughEventHub);
            }
        }

        /// <summary>
        /// Content types whose model type carries an attribute named
        /// DisableSyncRelatedContentAttribute are skipped. The match is by type name only, so any
        /// attribute class with that name opts out. Types without a model type are not checked.
        /// </summary>
        private void SyncReferencingContents(bool throughEventHub, IContent content)
        {
            if (content == null)
            {
                return;
            }

            var contentType = _contentTypeRepository.Service.Load(content.ContentTypeID);

            if (contentType?.ModelType != null)
            {
                var attr = contentType.ModelType.GetCustomAttributes(false).Select(x => x.GetType().Name);
                var disableSyncRelatedContent = attr.Contains("DisableSyncRelatedContentAttribute");
                if (disableSyncRelatedContent)
                {
                    return;
                }
            }

            var referencingContents = GetReferencesToContent(content.ContentLink);

            // An empty referencing set queues nothing.
            if (referencingContents.Count > 0)
            {
                SyncReferencingContents(referencingContents, throughEventHub);
            }
        }

        /// <summary>
        /// Used after a move. It loads the moved items, drops those whose content type opts out by
        /// attribute, gathers what refers to the rest, and queues it through the event hub. The
        /// moved items themselves are excluded, since the caller already handled them.
        /// </summary>
        private void SyncReferencingContents(ICollection<ContentReference> contentReferences)
        {
            if (!_queryOption.Service.Value.SyncReferencingContents)
            {
                return;
            }

            if (contentReferences.Count == 0)
            {
                return;
            }

            var contents = _contentLoader.Invoke().GetItems(contentReferences, new LoaderOptions()).ToList();
            // Each distinct content type is loaded once. Types kept are those without a model type
            // or whose model type lacks the opt-out attribute.
            var contentTypes = contents.Select(c => c.ContentTypeID).Distinct().Select(ct => _contentTypeRepository.Service.Load(ct))
                .Where(ct => ct.ModelType == null || !ct.ModelType.GetCustomAttributes(false).Select(x => x.GetType().Name).Contains("DisableSyncRelatedContentAttribute")).Select(ct => ct.ID).ToHashSet();
            contents = contents.Where(c => contentTypes.Contains(c.ContentTypeID)).ToList();

            var referencingContents = contents
                .SelectMany(c => GetReferencesToContent(c.ContentLink))
                .Distinct()
                .Except(contentReferences);

            _eventIndexer.QueueContentIndexing(referencingContents, true);
        }

        /// <summary>
        /// Direct indexing is limited to GetMaxItemSendingDocService items. Example: with a limit
        /// of 20, a direct request for 25 references is switched to the event hub, while 20 stay
        /// direct.
        /// </summary>
        private void SyncReferencingContents(IReadOnlyCollection<ContentReference> referencingContents,
            bool throughEventHub)
        {
            var maxItemSendingDocService = GetMaxItemSendingDocService();
            if (!throughEventHub && referencingContents.Count > maxItemSendingDocService)
            {
                throughEventHub = true;
            }

            _eventIndexer.QueueContentIndexing(referencingContents, throughEventHub);
        }

        /// <summary>
        /// Returns the smaller of the configured value and 20. Example: 50 gives 20 and 10 gives
        /// 10. Zero or negative values pass through, so with them any non-empty direct batch goes
        /// through the hub.
        /// </summary>
        private int GetMaxItemSendingDocService()
        {
            var currentMaxItemSendDocService = _queryOption.Service.Value.MaxItemSendingDocService;
            if (currentMaxItemSendDocService <= DefaultMaxItemSendDocService)
            {
                return currentMaxItemSendDocService;
            }

            return DefaultMaxItemSendDocService;
        }

        /// <summary>
        /// Content that is not change-trackable is returned unchanged. Read-only instances are
        /// replaced by a writable clone before Saved is set, so the loaded instance is never
        /// modified.
        /// </summary>
        private static IContent UpdateSavedTime(IContent content, DateTime savedTime)
        {
            if (content is not IChangeTrackable changeTrackable)
            {
                return content;
            }

            if (content is IReadOnly readOnlyMovedContent)
            {
                changeTrackable = (IChangeTrackable)readOnlyMovedContent.CreateWritableClone();
            }

            changeTrackable.Saved = savedTime;

            return (IContent)changeTrackable;
        }

        /// <summary>
        /// Re-queues every descendant through the event hub after the parent's route segment
        /// changed.
        /// </summary>
        private void SyncDescendants(IContent content)
        {
            var directChildrenRecursive = _contentProviderManager.Service.GetChildrenRecursive(content.ContentLink);
            _eventIndexer.QueueContentIndexing(directChildrenRecursive, true);
        }

        /// <summary>
        /// Runs only in a web application or test host; in any other host nothing is registered and
        /// _eventsRegistered stays false. The InitComplete callback opens normal content type
        /// handling and queues one content type and site definition refresh when changes arrived
        /// during initialization or the option requests it.
        /// </summary>
        public void Initialize(InitializationEngine context)
        {
            if (context.HostType != HostType.TestFramework && context.HostType != HostType.WebApplication)
            {
                return;
            }

            ResolveDependencies(context);
            RegisterEventHandlersForIndexing();
            context.InitComplete += new EventHandler((obj, e) =>
            {
                _initComplete = true;
                if (_contentTypeChangesTriggeredDuringInit || _eventIndexingOptions.Service.SyncContentTypesOnInit)
                {
                    _eventIndexer.QueueContentTypesIndexing();
                    _eventIndexer.QueueSiteDefinitionsIndexing();
                }
            });
        }

        /// <summary>
        /// Only detaches handlers if Initialize registered them.
        /// </summary>
        public void Uninitialize(InitializationEngine context)
        {
            if (_eventsRegistered)
            {
                UnRegisterEventHandlersForIndexing();
            }
        }

        /// <summary>
        /// Required by IConfigurableModule; this module adds no service registrations.
        /// </summary>
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
        }

        /// <summary>
        /// GetRequiredService throws when a service is not registered, so a missing registration
        /// makes Initialize fail before any handler is attached.
        /// </summary>
        private void ResolveDependencies(InitializationEngine context)
        {
            _contentEvents = context.Locate.Advanced.GetRequiredService<IContentEvents>();
            _siteDefinitionEvents = context.Locate.Advanced.GetRequiredService<ISiteDefinitionEvents>();
            _contentSecurityRepository = context.Locate.Advanced.GetRequiredService<IContentSecurityRepository>();
            _contentRepository = context.Locate.Advanced.GetRequiredService<IContentRepository>();
            _contentVersionRepository = context.Locate.Advanced.GetRequiredService<IContentVersionRepository>();
            _contentLoader = context.Locate.Advanced.GetRequiredService<ServiceAccessor<IContentLoader>>();
            _contentIndexer = context.Locate.Advanced.GetRequiredService<IContentIndexer>();
            _siteDefinitionIndexer = context.Locate.Advanced.GetRequiredService<ISiteDefinitionIndexer>();
            _contentTypeIndexer = context.Locate.Advanced.GetRequiredService<IContentTypeIndexer>();
            _taskRunner = context.Locate.Advanced.GetRequiredService<ITaskRunner>();
            _contentTypeLoader = context.Locate.Advanced.GetRequiredService<IContentTypeLoader>();
            _languageResolver = context.Locate.Advanced.GetRequiredService<ILanguagesResolver>();
            _stackTraceService = context.Locate.Advanced.GetRequiredService<ISyncEndpointEvaluator>();
            _httpContextAccessor = context.Locate.Advanced.GetRequiredService<IHttpContextAccessor>();
            _eventIndexingContextAccessor = context.Locate.Advanced.GetRequiredService<IEventIndexingContextAccessor>();
            _graphSyncContextAccessor = context.Locate.Advanced.GetRequiredService<IGraphSynchronizationContextAccessor>();
            _logger = context.Locate.Advanced.GetRequiredService<ILogger<EventIndexingInitialization>>();
            _eventIndexer = context.Locate.Advanced.GetRequiredService<IEventIndexer>();
            _principalAccessor = context.Locate.Advanced.GetRequiredService<IPrincipalAccessor>();
        }

        /// <summary>
        /// Every handler goes through this wrapper. The Enable option is read on each event, not at
        /// registration. A synchronization context is created only when none exists, and only the
        /// wrapper that created it clears it, so nested events share the outer context. The logging
        /// scope is always disposed.
        /// </summary>
        private EventHandler<T> MakeEventHandler<T>(EventHandler<T> handler)
        {
            return new EventHandler<T>((sender, eventArgs) =>
            {
                if (!_eventIndexingOptions.Service.Enable)
                {
                    return;
                }

                var logScope = _logger.BeginScope(new Dictionary<string, object>
                {
                    ["IndexingScope"] = "EventIndexing",
                });

                var shouldInitializeContext = false;
                try
                {
                    if (_graphSyncContextAccessor.Context == null)
                    {
                        // The context records where the change came from, as reported by the sync
                        // endpoint evaluator, and the principal of the current caller.
                        _graphSyncContextAccessor.Context = new GraphEventIndexingSynchronizationContext(_stackTraceService.GetSource().ToEventIndexingSource())
                        {
                            Principal = _principalAccessor.Principal, 
                        };

                        shouldInitializeContext = true;
                    }

                    handler(sender, eventArgs);
                    if (shouldInitializeContext)
                    {
                        _graphSyncContextAccessor.Context = null;
                    }
                }
                finally
                {
                    logScope?.Dispose();
                }
            });
        }

        /// <summary>
        /// The wrapped delegates are kept so that Uninitialize can detach the exact instances it
        /// attached; a new wrapper from MakeEventHandler would not match.
        /// </summary>
        private EventHandler<ContentEventArgs> _checkedOutContentHandler;
        private EventHandler<ContentEventArgs> _requestedApprovalHandler;
        private EventHandler<ContentEventArgs> _rejectedContentHandler;
        private EventHandler<ContentEventArgs> _deletingContentVersionHandler;
        private EventHandler<ContentEventArgs> _deletedContentVersionHandler;
        private EventHandler<ContentEventArgs> _checkedInContentHandler;
        private EventHandler<ContentEventArgs> _publishedContentHandler;
        private EventHandler<ContentEventArgs> _publishingContentHandler;
        private EventHandler<DeleteContentEventArgs> _deletingContentHandler;
        private EventHandler<DeleteContentEventArgs> _deletedContentHandler;
        private EventHandler<ContentSecurityEventArg> _contentSecuritySavedHandler;
        private EventHandler<ContentEventArgs> _movedContentHandler;
        private EventHandler<ConvertedPageEventArgs> _pagesConvertedHandler;
        private EventHandler<ContentTypeEventArgs> _contentTypeSavedHandler;
        private EventHandler<ContentTypeEventArgs> _contentTypeDeletedHandler;
        private EventHandler<EventArgs> _propertyDefinitionSavedHandler;
        private EventHandler<ContentEventArgs> _createdContentLanguageHandler;
        private EventHandler<ContentEventArgs> _deletingContentLanguageHandler;
        private EventHandler<ContentEventArgs> _deletedContentLanguageHandler;
        private EventHandler<SiteDefinitionEventArgs> _siteUpdatedHandler;
        private EventHandler<SiteDefinitionEventArgs> _siteDeletedHandler;
        private EventHandler<ProjectEventArgs> _projectSavedHandler;

        /// <summary>
        /// Draft-related events (check out, approval, rejection, version delete and check in) are
        /// attached only in draft sync mode. The remaining events are always attached.
        /// </summary>
        private void RegisterEventHandlersForIndexing()
        {
            if (_queryOption.Service.Value.ContentVersionSyncMode.IsSyncDraft())
            {
                _checkedOutContentHandler = MakeEventHandler<ContentEventArgs>(this.CheckedOutContent);
                _contentEvents.CheckedOutContent += _checkedOutContentHandler;

                _requestedApprovalHandler = MakeEventHandler<ContentEventArgs>(this.RequestedApproval);
                _contentEvents.RequestedApproval += _requestedApprovalHandler;

                _rejectedContentHandler = MakeEventHandler<ContentEventArgs>(this.RejectedContent);
                _contentEvents.RejectedContent += _rejectedContentHandler;

                _deletingContentVersionHandler = MakeEventHandler<ContentEventArgs>(this.DeletingContentVersion);
                _contentEvents.DeletingContentVersion += _deletingContentVersionHandler;

                _deletedContentVersionHandler = MakeEventHandler<ContentEventArgs>(this.DeletedContentVersion);
                _contentEvents.DeletedContentVersion += _deletedContentVersionHandler;

                _checkedInContentHandler = MakeEventHandler<ContentEventArgs>(this.CheckedInContent);
                _contentEvents.CheckedInContent += _checkedInContentHandler;
            }

            _publishedContentHandler = MakeEventHandler<ContentEventArgs>(this.PublishedContent);
            _contentEvents.PublishedContent += _publishedContentHandler;

            _publishingContentHandler = MakeEventHandler<ContentEventArgs>(this.PublishingContent);
            _contentEvents.PublishingContent += _publishingContentHandler;

            _deletingContentHandler = MakeEventHandler<DeleteContentEventArgs>(this.DeletingContent);
            _contentEvents.DeletingContent += _deletingContentHandler;

            _deletedContentHandler = MakeEventHandler<DeleteContentEventArgs>(this.DeletedContent);
            _contentEvents.DeletedContent += _deletedContentHandler;

            _contentSecuritySavedHandler = MakeEventHandler<ContentSecurityEventArg>(this.ContentSecuritySaved);
            _contentSecurityRepository.ContentSecuritySaved += _contentSecuritySavedHandler;

            _movedContentHandler = MakeEventHandler<ContentEventArgs>(this.MovedContent);
            _contentEvents.MovedContent += _movedContentHandler;

            _pagesConvertedHandler = MakeEventHandler<ConvertedPageEventArgs>(this.PagesConverted);
            PageTypeConverter.PagesConverted += _pagesConvertedHandler;

            _contentTypeSavedHandler = MakeEventHandler<ContentTypeEventArgs>(this.ContentTypeSaved);
            ContentTypeRepository.ContentTypeSaved += _contentTypeSavedHandler;

            _contentTypeDeletedHandler = MakeEventHandler<ContentTypeEventArgs>(this.ContentTypeDeleted);
            ContentTypeRepository.ContentTypeDeleted += _contentTypeDeletedHandler;

            _propertyDefinitionSavedHandler = MakeEventHandler<EventArgs>(this.PropertyDefinitionSaved);
            PropertyDefinitionRepository.PropertyDefinitionSaved += _propertyDefinitionSavedHandler;

            _createdContentLanguageHandler = MakeEventHandler<ContentEventArgs>(this.CreatedContentLanguage);
            _contentEvents.CreatedContentLanguage += _createdContentLanguageHandler;

            _deletingContentLanguageHandler = MakeEventHandler<ContentEventArgs>(this.DeletingContentLanguage);
            _contentEvents.DeletingContentLanguage += _deletingContentLanguageHandler;

            _deletedContentLanguageHandler = MakeEventHandler<ContentEventArgs>(this.DeletedContentLanguage);
            _contentEvents.DeletedContentLanguage += _deletedContentLanguageHandler;

            _siteUpdatedHandler = MakeEventHandler<SiteDefinitionEventArgs>(this.SiteChange);
            // One handler serves both creation and update, since either way the full site
            // definition set is re-queued.
            _siteDefinitionEvents.SiteCreated += _siteUpdatedHandler;
            _siteDefinitionEvents.SiteUpdated += _siteUpdatedHandler;

            _siteDeletedHandler = MakeEventHandler<SiteDefinitionEventArgs>(this.SiteDeleted);
            _siteDefinitionEvents.SiteDeleted += _siteDeletedHandler;

            _projectSavedHandler = MakeEventHandler<ProjectEventArgs>(this.ProjectEventHandler);
            ProjectRepository.ProjectSaved += _projectSavedHandler;

            _eventsRegistered = true;
        }

        /// <summary>
        /// Mirrors RegisterEventHandlersForIndexing, detaching the draft-related handlers under the
        /// same sync mode check.
        /// </summary>
        private void UnRegisterEventHandlersForIndexing()
        {
            if (_queryOption.Service.Value.ContentVersionSyncMode.IsSyncDraft())
            {
                _contentEvents.CheckedOutContent -= _checkedOutContentHandler;
                _contentEvents.RequestedApproval -= _requestedApprovalHandler;
                _contentEvents.RejectedContent -= _rejectedContentHandler;
                _contentEvents.DeletingContentVersion -= _deletingContentVersionHandler;
                _contentEvents.DeletedContentVersion -= _deletedContentVersionHandler;
                _contentEvents.CheckedInContent -= _checkedInContentHandler;
            }

            _contentEvents.PublishedContent -= _publishedContentHandler;
            _contentEvents.PublishingContent -= _publishingContentHandler;

            _contentEvents.DeletingContent -= _deletingContentHandler;
            _contentEvents.DeletedContent -= _deletedContentHandler;

            _contentSecurityRepository.ContentSecuritySaved -= _contentSecuritySavedHandler;

            _contentEvents.MovedContent -= _movedContentHandler;

            PageTypeConverter.PagesConverted -= _pagesConvertedHandler;

            ContentTypeRepository.ContentTypeSaved -= _contentTypeSavedHandler;
            ContentTypeRepository.ContentTypeDeleted -= _contentTypeDeletedHandler;
            PropertyDefinitionRepository.PropertyDefinitionSaved -= _propertyDefinitionSavedHandler;

            _contentEvents.CreatedContentLanguage -= _createdContentLanguageHandler;
            _contentEvents.DeletingContentLanguage -= _deletingContentLanguageHandler;
            _contentEvents.DeletedContentLanguage -= _deletedContentLanguageHandler;

            _siteDefinitionEvents.SiteCreated -= _siteUpdatedHandler;
            _siteDefinitionEvents.SiteUpdated -= _siteUpdatedHandler;
            _siteDefinitionEvents.SiteDeleted -= _siteDeletedHandler;

            ProjectRepository.ProjectSaved -= _projectSavedHandler;
        }

        /// <summary>
        /// When a project is published, marks the synchronization context's source as
        /// ProjectPublishing, or creates a context with that source when none of this type exists.
        /// </summary>
        private void ProjectEventHandler(object sender, ProjectEventArgs e)
        {
            if (e.Project.Status == ProjectStatus.Published)
            {
                var context = _graphSyncContextAccessor.GetContext<GraphEventIndexingSynchronizationContext>();
                if (context != null)
                {
                    context.Source = EventIndexingSource.ProjectPublishing;
                }
                else
                {
                    context = new GraphEventIndexingSynchronizationContext(EventIndexingSource.ProjectPublishing);
                    _graphSyncContextAccessor.Context = context;
                }
            }
        }

        /// <summary>
        /// A site deletion is keyed by the site Id, with no work id or status, and marked as a hard
        /// delete.
        /// </summary>
        private void SiteDeleted(object sender, SiteDefinitionEventArgs e)
        {
            var deleteItem = new DeleteItemModel(e.Site.Id, null, string.Empty, null, true);

            _eventIndexer.QueueSiteDefinitionDeleting(deleteItem);
        }

        /// <summary>
        /// Any site creation or update re-queues indexing of all site definitions.
        /// </summary>
        private void SiteChange(object sender, SiteDefinitionEventArgs e)
        {
            _eventIndexer.QueueSiteDefinitionsIndexing();
        }

        /// <summary>
        /// With the option on, the action runs on the task runner and the event returns without
        /// waiting. Otherwise it runs inline, and an exception it throws reaches the code that
        /// raised the event.
        /// </summary>
        private void RunTask(Action action)
        {
            if (_eventIndexingOptions.Service.SyncContentsInParallelTaskAndForget)
            {
                _taskRunner.Run(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Asks the reference resolver for referencing items up to three levels deep by default.
        /// Each item is expanded into the versions the sync mode covers, optionally for one
        /// language, and the HashSet removes duplicates. When content stats are on and a context
        /// exists, the elapsed milliseconds are recorded against this content link.
        /// </summary>
        internal HashSet<ContentReference> GetReferencesToContent(ContentReference contentLink, string languageBranch = default, int? maxLevelsOfReferencingContents = default)
        {
            var sw = new Stopwatch();

            sw.Restart();
            var result = _referenceResolver.Service.GetReferencing(contentLink,
                maxLevelsOfReferencingContents ?? 3, false)
                .SelectMany(m =>
                    _contentVersionRepository.GetContentVersions(m, _queryOption.Service.Value.ContentVersionSyncMode,
                        languageBranch)).ToHashSet();

            var timeToGetReferences = sw.ElapsedMilliseconds;

            if (_queryOption.Service.Value.EnableContentStats)
            {
                var indexingContext = _eventIndexingContextAccessor.Context;
                if (indexingContext != null)
                {
                    indexingContext.Content(contentLink).TimeToGetReferences = timeToGetReferences;
                }
            }

            return result;
        }
    }
}
