/*
 * Keeps an external content index in step with the CMS by subscribing to content, version,
 * language, security, move, content type, property definition and site events, then indexing or
 * deleting the affected items. Initialize registers each handler through MakeEventHandler, whose
 * wrapper re-checks the Enable option every time an event fires. Paired "before" and "after"
 * events share data through the event's Items dictionary: PublishingContent records whether
 * content really changed, and the Deleting handlers capture delete models and references while the
 * content still exists, for DeleteContentAsync and DeletedContent to consume. RunTask decides per
 * call whether work is awaited or handed to the task runner and forgotten. Content type syncs
 * requested before startup finishes are only flagged, and one sync runs when InitComplete fires.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Initialization;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Logging;
using Dalnonix.ContentGraph.Cms.Extensions.Internal;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// The dependency makes this module initialize after CmsCoreInitialization, so the content and
    /// type services it subscribes to are already available.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(CmsCoreInitialization))]
    public class EventIndexingInitialization : IConfigurableModule
    {
        /// <summary>
        /// Carries the content id and language from DeletingContentLanguage to DeleteContentAsync,
        /// which uses them to re-index contents that reference the deleted language branch.
        /// </summary>
        private record IndexValue(int Id, string Language);

        private readonly Injected<EventIndexingOptions> _eventIndexingOptions;
        private readonly Injected<IContentEvents> _contentEvents;
        private readonly Injected<ISiteDefinitionEvents> _siteDefinitionEvents;
        private readonly Injected<IContentSecurityRepository> _contentSecurityRepository;
        private readonly Injected<IContentRepository> _contentRepository;
        private readonly Injected<IContentVersionRepository> _contentVersionRepository;
        /// <summary>
        /// The accessor is invoked at each use, so every load resolves a loader at that moment
        /// rather than holding one from construction.
        /// </summary>
        private readonly Injected<ServiceAccessor<IContentLoader>> _contentLoader;
        private readonly Injected<IContentIndexer> _contentIndexer;
        private readonly Injected<ISiteDefinitionIndexer> _siteDefinitionIndexer;
        private readonly Injected<IClient> _client;
        private readonly Injected<IContentTypeIndexer> _contentTypeIndexer;
        private readonly Injected<ILoggingSender> _loggingSender;
        private readonly Injected<ISiteDefinitionRepository> _siteDefinitionRepository;
        private readonly Injected<IStackTraceService> _stackTraceService;
        private readonly Injected<IOptions<QueryOptions>> _queryOption;
        private readonly Injected<ITaskRunner> _taskRunner;
        private readonly Injected<IRootServiceScopeFactory> _serviceProviderScopeFactory;
        private readonly Injected<IContentProviderManager> _contentProviderManager;
        private readonly Injected<ILanguagesResolver> _optiGraphLanguageResolver;
        private readonly Injected<IPermanentLinkMapper> _permanentLinkMapper;
        private readonly Injected<ContentApiOptions> _contentApiOptions;
        private readonly Injected<IPublishedStateAssessor> _publishedStateAssessor;
        private readonly Injected<IContentConverterResolver> _contentConverterResolver;

        /// <summary>
        /// Set only after every subscription in RegisterEventHandlersForIndexing has run;
        /// Uninitialize detaches handlers only when it is true.
        /// </summary>
        private bool _eventsRegistered;
        /// <summary>
        /// Items key for the list of DeleteItemModel written by DeletingContentVersion,
        /// DeletingContentLanguage and DeletingContent, and read by DeleteContentAsync and
        /// DeletedContent.
        /// </summary>
        private const string IndexIdsToDeleteKey = "indexIdsToDelete";
        /// <summary>
        /// Items key written by PublishingContent and CreatedContentLanguage; SyncContent treats a
        /// missing value as changed, and CheckedOutContent skips the sync when it holds true.
        /// </summary>
        private const string HasContentChangedKey = "HasContentChanged";
        /// <summary>
        /// Items key for the IndexValue written only by DeletingContentLanguage; its presence makes
        /// DeleteContentAsync re-index referencing contents.
        /// </summary>
        private const string IndexIdKey = "IndexId";
        /// <summary>
        /// Items key for the referencing content versions gathered by DeletingContent before
        /// deletion and re-indexed by DeletedContent.
        /// </summary>
        private const string ReferenceIndexKey = "ReferenceIndex";
        /// <summary>
        /// SyncContentTypeMetadataAsync does not index while this is false; it sets
        /// _contentTypeChangesTriggeredDuringInit instead, so several early changes collapse into
        /// one sync at InitComplete.
        /// </summary>
        private bool _initComplete;
        private bool _contentTypeChangesTriggeredDuringInit;
        /// <summary>
        /// Default reference depth for GetReferencesToContent; SynchReferencingContents first asks
        /// for depth 1, then for this full depth minus the first level.
        /// </summary>
        private const int MaxLevelsOfReferencingContents = 3;

        /// <summary>
        /// The wrapped delegates are kept because MakeEventHandler returns a new lambda on each
        /// call; only these exact instances can be removed again in
        /// UnRegisterEventHandlersForIndexing.
        /// </summary>
        private EventHandler<ContentEventArgs> _checkedOutContentHandler;
        private EventHandler<ContentEventArgs> _requestedApprovalHandler;
        private EventHandler<ContentEventArgs> _rejectedContentHandler;
        private EventHandler<ContentEventArgs> _deletingContentVersionHandler;
        private EventHandler<ContentEventArgs> _deletedContentVersionHandler;
        private EventHandler<ContentEventArgs> _checkedInContentHandler;
        private EventHandler<ContentEventArgs> _publishingContentHandler;
        private EventHandler<ContentEventArgs> _publishedContentHandler;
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
        private EventHandler<SiteDefinitionEventArgs> _siteCreatedHandler;
        private EventHandler<SiteDefinitionEventArgs> _siteUpdatedHandler;
        private EventHandler<SiteDefinitionEventArgs> _siteDeletedHandler;

        private static readonly ILog logger = LogManager.GetLogger(typeof(EventIndexingInitialization));

        /// <summary>
        /// Subscribes handlers when indexing is enabled at startup and arranges the post-startup
        /// content type and site sync; any other host type does nothing at all.
        /// </summary>
        public void Initialize(InitializationEngine context)
        {
            if (context.HostType != HostType.WebApplication && context.HostType != HostType.TestFramework)
            {
                return;
            }

            // Handlers are attached only if indexing is enabled at startup; turning the option on
            // later has no effect until a restart, while turning it off later is honoured by the
            // wrapper.
            if (_eventIndexingOptions.Service.Enable)
            {
                RegisterEventHandlersForIndexing();
            }

            // Runs after all modules are initialized; the flag must be set before the sync is
            // called, otherwise SyncContentTypeMetadataAsync would only record the flag again and
            // return.
            context.InitComplete += (obj, e) =>
            {
                _initComplete = true;
                if (_contentTypeChangesTriggeredDuringInit || _eventIndexingOptions.Service.SyncContentTypesOnInit)
                {
                    // The returned task is not awaited here, so the content type sync may still
                    // run while the site settings sync below blocks.
                    SyncContentTypeMetadataInBackground();
                    SyncSiteSettings();
                }
            };
        }

        /// <summary>
        /// Detaches handlers only when registration completed, so shutting down a non-web host or a
        /// disabled module touches no events.
        /// </summary>
        public void Uninitialize(InitializationEngine context)
        {
            if (_eventsRegistered)
            {
                UnRegisterEventHandlersForIndexing();
            }
        }

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
        }

        /// <summary>
        /// With SyncContentsInParallelTaskAndForget set, the action is started on the task runner
        /// and the returned task completes at once, so callers blocking on GetResult return
        /// immediately and any exception stays with the runner; otherwise the action is awaited and
        /// its exception reaches the caller.
        /// </summary>
        private async Task RunTask(Func<Task> action)
        {
            if (_eventIndexingOptions.Service.SyncContentsInParallelTaskAndForget)
            {
                _ = _taskRunner.Service.RunAsync(async () =>
                {
                    await action();
                });
                return;
            }
            await action();
        }
        /// <summary>
        /// Wraps a handler so the Enable option is read each time the event fires, which lets
        /// indexing be switched off at runtime without unsubscribing.
        /// </summary>
        private EventHandler<T> MakeEventHandler<T>(EventHandler<T> handler)
        {
            return (object sender, T eventArgs) =>
            {
                if (!_eventIndexingOptions.Service.Enable)
                {
                    return;
                }
                handler(sender, eventArgs);
            };
        }
        /// <summary>
        /// Draft-related workflow events are subscribed only when the sync mode includes drafts;
        /// publish, delete, security, move, type, language and site events are always subscribed.
        /// </summary>
        private void RegisterEventHandlersForIndexing()
        {
            if (_queryOption.Service.Value.ContentVersionSyncMode.IsSyncDraft())
            {
                _checkedOutContentHandler = MakeEventHandler<ContentEventArgs>(CheckedOutContent);
                _contentEvents.Service.CheckedOutContent += _checkedOutContentHandler;

                _requestedApprovalHandler = MakeEventHandler<ContentEventArgs>(RequestedApproval);
                _contentEvents.Service.RequestedApproval += _requestedApprovalHandler;

                _rejectedContentHandler = MakeEventHandler<ContentEventArgs>(RejectedContent);
                _contentEvents.Service.RejectedContent += _rejectedContentHandler;

                _deletingContentVersionHandler = MakeEventHandler<ContentEventArgs>(DeletingContentVersion);
                _contentEvents.Service.DeletingContentVersion += _deletingContentVersionHandler;

                _deletedContentVersionHandler = MakeEventHandler<ContentEventArgs>(DeletedContentVersion);
                _contentEvents.Service.DeletedContentVersion += _deletedContentVersionHandler;

                _checkedInContentHandler = MakeEventHandler<ContentEventArgs>(CheckedInContent);
                _contentEvents.Service.CheckedInContent += _checkedInContentHandler;
            }

            _publishingContentHandler = MakeEventHandler<ContentEventArgs>(PublishingContent);
            _contentEvents.Service.PublishingContent += _publishingContentHandler;

            _publishedContentHandler = MakeEventHandler<ContentEventArgs>(PublishedContent);
            _contentEvents.Service.PublishedContent += _publishedContentHandler;

            _deletingContentHandler = MakeEventHandler<DeleteContentEventArgs>(DeletingContent);
            _contentEvents.Service.DeletingContent += _deletingContentHandler;

            _deletedContentHandler = MakeEventHandler<DeleteContentEventArgs>(DeletedContent);
            _contentEvents.Service.DeletedContent += _deletedContentHandler;

            _contentSecuritySavedHandler = MakeEventHandler<ContentSecurityEventArg>(ContentSecuritySaved);
            _contentSecurityRepository.Service.ContentSecuritySaved += _contentSecuritySavedHandler;

            _movedContentHandler = MakeEventHandler<ContentEventArgs>(MovedContent);
            _contentEvents.Service.MovedContent += _movedContentHandler;

            _pagesConvertedHandler = MakeEventHandler<ConvertedPageEventArgs>(PagesConverted);
            PageTypeConverter.PagesConverted += _pagesConvertedHandler;

            _contentTypeSavedHandler = MakeEventHandler<ContentTypeEventArgs>(ContentTypeSaved);
            ContentTypeRepository.ContentTypeSaved += _contentTypeSavedHandler;

            _contentTypeDeletedHandler = MakeEventHandler<ContentTypeEventArgs>(ContentTypeDeleted);
            ContentTypeRepository.ContentTypeDeleted += _contentTypeDeletedHandler;

            _propertyDefinitionSavedHandler = MakeEventHandler<EventArgs>(PropertyDefinitionSaved);
            PropertyDefinitionRepository.PropertyDefinitionSaved += _propertyDefinitionSavedHandler;

            _createdContentLanguageHandler = MakeEventHandler<ContentEventArgs>(CreatedContentLanguage);
            _contentEvents.Service.CreatedContentLanguage += _createdContentLanguageHandler;

            _deletingContentLanguageHandler = MakeEventHandler<ContentEventArgs>(DeletingContentLanguage);
            _contentEvents.Service.DeletingContentLanguage += _deletingContentLanguageHandler;

            _deletedContentLanguageHandler = MakeEventHandler<ContentEventArgs>(DeletedContentLanguage);
            _contentEvents.Service.DeletedContentLanguage += _deletedContentLanguageHandler;

            _siteUpdatedHandler = MakeEventHandler<SiteDefinitionEventArgs>(SiteChange);
            // SiteCreated and SiteUpdated share one wrapper instance, so the same field removes it
            // from both events.
            _siteDefinitionEvents.Service.SiteCreated += _siteUpdatedHandler;
            _siteDefinitionEvents.Service.SiteUpdated += _siteUpdatedHandler;

            _siteDeletedHandler = MakeEventHandler<SiteDefinitionEventArgs>(SiteDeleted);
            _siteDefinitionEvents.Service.SiteDeleted += _siteDeletedHandler;

            _eventsRegistered = true;
        }

        /// <summary>
        /// Re-reads the sync mode to decide whether the draft events were attached, mirroring the
        /// branch taken during registration.
        /// </summary>
        private void UnRegisterEventHandlersForIndexing()
        {
            if (_queryOption.Service.Value.ContentVersionSyncMode.IsSyncDraft())
            {
                _contentEvents.Service.CheckedOutContent -= _checkedOutContentHandler;
                _contentEvents.Service.RequestedApproval -= _requestedApprovalHandler;
                _contentEvents.Service.RejectedContent -= _rejectedContentHandler;
                _contentEvents.Service.DeletingContentVersion -= _deletingContentVersionHandler;
                _contentEvents.Service.DeletedContentVersion -= _deletedContentVersionHandler;
                _contentEvents.Service.CheckedInContent -= _checkedInContentHandler;
            }

            _contentEvents.Service.PublishingContent -= _publishingContentHandler;
            _contentEvents.Service.PublishedContent -= _publishedContentHandler;
            _contentEvents.Service.DeletingContent -= _deletingContentHandler;
            _contentEvents.Service.DeletedContent -= _deletedContentHandler;
            _contentSecurityRepository.Service.ContentSecuritySaved -= _contentSecuritySavedHandler;
            _contentEvents.Service.MovedContent -= _movedContentHandler;
            PageTypeConverter.PagesConverted -= _pagesConvertedHandler;
            ContentTypeRepository.ContentTypeSaved -= _contentTypeSavedHandler;
            ContentTypeRepository.ContentTypeDeleted -= _contentTypeDeletedHandler;
            PropertyDefinitionRepository.PropertyDefinitionSaved -= _propertyDefinitionSavedHandler;
            _contentEvents.Service.CreatedContentLanguage -= _createdContentLanguageHandler;
            _contentEvents.Service.DeletingContentLanguage -= _deletingContentLanguageHandler;
            _contentEvents.Service.DeletedContentLanguage -= _deletedContentLanguageHandler;
            _siteDefinitionEvents.Service.SiteCreated -= _siteUpdatedHandler;
            _siteDefinitionEvents.Service.SiteUpdated -= _siteUpdatedHandler;
            _siteDefinitionEvents.Service.SiteDeleted -= _siteDeletedHandler;
        }

        /// <summary>
        /// Content type metadata is synced synchronously before the content, because a new language
        /// branch can change the language data that sync publishes.
        /// </summary>
        private void CreatedContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(CreatedContentLanguage)} fired for content {e.ContentLink}");

            SyncContentTypeMetadata();

            if (_queryOption.Service.Value.ContentVersionSyncMode.IsSyncDraft())
            {
                // With syncVersionLanguage the other language versions returned for this content
                // are indexed too; marking the items as changed afterwards lets a later
                // CheckedOutContent call on the same items skip a second sync.
                SyncContent(e, throughEventHub: false, syncVersionLanguage: true);
                e.Items[HasContentChangedKey] = true;
            }
        }

        private void SiteDeleted(object sender, SiteDefinitionEventArgs e)
        {
            // The site is deleted as a hard delete keyed by its Id, with no work id, an empty
            // language and no status.
            var deleteModel = new DeleteItemModel(e.Site.Id, null, string.Empty, null, hardDeleted: true);

            RunTask(async () => await _contentIndexer.Service.DeleteAsync(deleteModel)).GetAwaiter().GetResult();
        }

        private void CheckedInContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(CheckedInContent)} fired for content {e.ContentLink}");
            SyncContent(e, throughEventHub: false);
        }

        private void SiteChange(object sender, SiteDefinitionEventArgs e)
        {
            SyncSiteSettings();
        }

        /// <summary>
        /// Blocks until the site definitions are indexed, using the default cancellation token.
        /// </summary>
        private void SyncSiteSettings()
        {
            _siteDefinitionIndexer.Service.IndexAsync(default).GetAwaiter().GetResult();
        }

        private void PropertyDefinitionSaved(object sender, EventArgs e)
        {
            // The task is discarded; SyncContentTypeMetadataAsync catches and logs its own
            // exceptions, so nothing is lost by not awaiting it.
            _ = SyncContentTypeMetadataInBackground();
        }

        private void ContentTypeDeleted(object sender, ContentTypeEventArgs e)
        {
            _ = SyncContentTypeMetadataInBackground();
        }

        private void ContentTypeSaved(object sender, ContentTypeEventArgs e)
        {
            _ = SyncContentTypeMetadataInBackground();
        }

        private void RejectedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(RejectedContent)} fired for content {e.ContentLink}");
            SyncContent(e, throughEventHub: false);
        }

        private void RequestedApproval(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(RequestedApproval)} fired for content {e.ContentLink}");
            SyncContent(e, throughEventHub: false);
        }

        private async Task SyncContentTypeMetadataInBackground()
        {
            await RunTask(async () => await SyncContentTypeMetadataAsync());
        }

        private void SyncContentTypeMetadata()
        {
            SyncContentTypeMetadataAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Shared by the blocking, background and language-deletion paths; before startup completes
        /// it only records that a sync is owed.
        /// </summary>
        private async Task SyncContentTypeMetadataAsync()
        {
            try
            {
                if (!_initComplete)
                {
                    _contentTypeChangesTriggeredDuringInit = true;
                    return;
                }
                Response response = await _contentTypeIndexer.Service.IndexAsync();
                // A failure response is logged only when it carries an error; a failure without
                // one is silently ignored.
                if (response.Result == Result.Failure && response.Error != null)
                {
                    logger.Error(response.Error);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                _loggingSender.Service.Send(LoggingType.Sync, "Exception: " + ex.Message, ex.StackTrace, LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Syncs a checked-out draft unless the same Items already say the content was synced as
        /// changed.
        /// </summary>
        private void CheckedOutContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(CheckedOutContent)} fired for content {e.ContentLink}");
            // If the content has been synced already, then skip it. Because the publish flow can cause check out event to fire.
            if (e.Items[HasContentChangedKey] != null)
            {
                // A value that does not parse, or parses as false, lets the handler continue; only
                // a true value causes the skip.
                bool.TryParse(e.Items[HasContentChangedKey]?.ToString(), out var isSynced);
                if (isSynced)
                {
                    return;
                }
            }

            // Content that is not IVersionable, or not in CheckedOut status, is not synced here.
            if (((e.Content as IVersionable)?.Status == VersionStatus.CheckedOut))
            {
                SyncContent(e, throughEventHub: false);
            }
        }

        /// <summary>
        /// Decides whether a publish changes anything compared with the live version and records
        /// the answer under HasContentChangedKey for SyncContent to read in PublishedContent.
        /// </summary>
        private void PublishingContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(PublishingContent)} fired for content {e.ContentLink}");

            try
            {
                var incomingContent = e.Content;
                // Events that are not save events, or carry no content, leave the key unset, which
                // SyncContent later treats as changed.
                if (incomingContent == null || !(e is SaveContentEventArgs))
                {
                    return;
                }

                var language = incomingContent.LanguageBranch();

                // The live version is looked up by Guid and language branch; an empty branch
                // passes a null culture.
                _contentRepository.Service.TryGet(incomingContent.ContentGuid, !string.IsNullOrEmpty(language) ? new CultureInfo(language) : null, out IContent publishedContent);

                // It is a new content, then nothing to compare
                if (publishedContent == null || !_publishedStateAssessor.Service.IsPublished(publishedContent, PublishedStateCondition.None))
                {
                    e.Items[HasContentChangedKey] = true;
                    return;
                }

                var incomingContentInfo = ConvertToJObj(incomingContent, language);
                var publishedContentInfo = ConvertToJObj(publishedContent, language);

                // Both sides go through ConvertToJObj, which blanks work id, saved time and
                // status, so a republish whose only differences are those fields records false and
                // is not re-indexed.
                e.Items[HasContentChangedKey] = !JToken.DeepEquals(incomingContentInfo, publishedContentInfo);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                _loggingSender.Service.Send(LoggingType.Index, "Exception: " + ex.Message, ex.StackTrace, LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Changes detected as coming from the editing UI are indexed directly; all others go
        /// through the event hub path, which may be buffered.
        /// </summary>
        private void PublishedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(PublishedContent)} fired for content {e.ContentLink}");
            try
            {
                var syncByCrudApi = _stackTraceService.Service.IsChangedFromUI();
                SyncContent(e, throughEventHub: !syncByCrudApi);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                _loggingSender.Service.Send(LoggingType.Index, "Exception: " + ex.Message, ex.StackTrace, LoggingLevel.Error);
            }
        }

        private void DeletingContentVersion(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContentVersion)} fired for content {e.ContentLink}");
            // Assigns variable with ContentId, WorkId, Language and VersionStatus so that we do not lose content when we try to get the non-existing content
            var content = _contentLoader.Service.Invoke().Get<IContent>(e.ContentLink);
            // Content that is not versionable is recorded with Published status.
            var latestVersionStatus = content is IVersionable versionable ? versionable.Status : VersionStatus.Published;
            // The list replaces any earlier value and holds exactly one hard-delete model for the
            // version being removed.
            e.Items[IndexIdsToDeleteKey] = new List<DeleteItemModel>{new DeleteItemModel(content.ContentGuid, content.ContentLink.WorkID,
                content.LanguageBranch(), latestVersionStatus, hardDeleted: true)};
        }

        private void DeletedContentVersion(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContentVersion)} fired for content {e.ContentLink}");

            // Deletes whatever DeletingContentVersion captured; no IndexIdKey is set on this path,
            // so no referencing contents are re-indexed.
            RunTask(async () => await DeleteContentAsync(e)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Records which versions of a language branch to delete, and which content and language to
        /// re-index references for, before the branch disappears.
        /// </summary>
        private void DeletingContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContentLanguage)} fired for content {e.ContentLink}");
            if (e is not ContentLanguageEventArgs eventArgs)
            {
                return;
            }

            // Get the content versions before actual deletion as otherwise we have no item versions at all.
            //Content version list needs to pass language name however event args contains its in form of "Language { Value: "fr", DisplayName: "French", Source: { PropertyName: "Language", Type: EPiServer.DataAbstraction.ContentLanguage } }" where we need to pass language value i.e. "fr"
            var contentVersions = _contentVersionRepository.Service.List(e.ContentLink, _queryOption.Service.Value.ContentVersionSyncMode, eventArgs.Language.Name);

            e.Items[IndexIdKey] = new IndexValue(e.ContentLink.ID, eventArgs.Language?.Name);
            // The lazy projection is materialised first; setting HardDeleted on items of an
            // unmaterialised Select would be lost when the sequence is enumerated again.
            var indexIdsToDelete = GetItemsToDelete(contentVersions).ToList();
            foreach (var item in indexIdsToDelete)
            {
                item.HardDeleted = true;
            }
            e.Items[IndexIdsToDeleteKey] = indexIdsToDelete;
        }

        /// <summary>
        /// Deletes the models captured by a Deleting handler; a missing key, or a value that is not
        /// an IList of DeleteItemModel, results in no delete and no re-indexing.
        /// </summary>
        private async Task DeleteContentAsync(ContentEventArgs e)
        {
            IList<DeleteItemModel> deleteItems;
            if (!e.Items.Contains(IndexIdsToDeleteKey))
            {
                IList<DeleteItemModel> deleteItemObject = new List<DeleteItemModel>();
                deleteItems = deleteItemObject;
            }
            else
            {
                deleteItems = e.Items[IndexIdsToDeleteKey] as IList<DeleteItemModel>;
            }

            if (deleteItems != null && deleteItems.Any())
            {
                await _contentIndexer.Service.DeleteAsync(deleteItems);

                // Get all references to repush the dependencies
                if (e.Items[IndexIdKey] is IndexValue deleteReferenceargs)
                {
                    if (_queryOption.Service.Value.SyncReferencingContents)
                    {
                        var references = GetReferencesToContent(new ContentReference(deleteReferenceargs.Id), deleteReferenceargs.Language);
                        await IndexContentsAsync(references, throughEventHub: true);
                    }
                }
            }
        }

        /// <summary>
        /// Collects hard-delete models for every version of the content and of each deleted
        /// descendant, limited to languages in use and statuses the sync mode supports, while they
        /// can still be loaded.
        /// </summary>
        private void DeletingContent(object sender, DeleteContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContent)} fired for content {e.ContentLink}");

            // Falls back to loading the content when the event does not carry it; its Guid and id
            // are needed below.
            var content = e.Content ?? _contentRepository.Service.Get<IContent>(e.ContentLink);
            var contentItems = new List<DeleteItemModel>();

            var languages = _optiGraphLanguageResolver.Service.GetUsedLanguages().Select(x => new CultureInfo(x)).ToList();

            bool supportedStatusVersionFilter(ContentVersion version) => _queryOption.Service.Value.ContentVersionSyncMode.IsStatusSupported(version.Status);
            foreach (var contentVersion in _contentVersionRepository.Service.List(e.ContentLink, supportedStatusVersionFilter, languages).ToList())
            {
                contentItems.Add(new DeleteItemModel(content.ContentGuid, contentVersion.ContentLink.WorkID,
                    contentVersion.LanguageBranch, contentVersion.Status, hardDeleted: true));
            }

            if (e.DeletedDescendents != null)
            {
                foreach (var descendentLink in e.DeletedDescendents)
                {
                    var descendentVersions = _contentVersionRepository.Service.List(descendentLink, supportedStatusVersionFilter, languages).ToList();
                    var descendentPermanentLink = _permanentLinkMapper.Service.Find(descendentLink);
                    // Descendants without a permanent link mapping are skipped because no Guid is
                    // available to build their delete models.
                    if (descendentPermanentLink != null)
                    {
                        foreach (var contentVersion in descendentVersions)
                        {
                            contentItems.Add(new DeleteItemModel(descendentPermanentLink.Guid,
                                contentVersion.ContentLink.WorkID, contentVersion.LanguageBranch,
                                contentVersion.Status, hardDeleted: true));
                        }
                    }
                }
            }

            // Get all references to repush the dependencies
            if (_queryOption.Service.Value.SyncReferencingContents)
            {
                // References are gathered before the deletion, while the links still resolve, up
                // to the default depth, and handed to DeletedContent through Items.
                e.Items[ReferenceIndexKey] = GetReferencesToContent(new ContentReference(content.ContentLink.ID));
            }

            e.Items[IndexIdsToDeleteKey] = contentItems;
        }

        /// <summary>
        /// Deletes the captured models and re-indexes the contents that referenced the deleted item
        /// through the event hub path.
        /// </summary>
        private void DeletedContent(object sender, DeleteContentEventArgs e)
        {
            RunTask(async () =>
            {
                logger.Info($"{nameof(DeletedContent)} fired for content {e.ContentLink}");
                var deleteItems = e.Items.Contains(IndexIdsToDeleteKey) ? e.Items[IndexIdsToDeleteKey] as List<DeleteItemModel> : new List<DeleteItemModel>();

                await _contentIndexer.Service.DeleteAsync(deleteItems);

                // The key is absent when SyncReferencingContents was off during DeletingContent,
                // and then no re-indexing follows.
                var references = (IEnumerable<ContentReference>)e.Items[ReferenceIndexKey];

                if (references is not null)
                {
                    await IndexContentsAsync(references, throughEventHub: true);
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A permission change is applied by re-indexing the changed item and all its descendants,
        /// every version allowed by the sync mode, through the default event hub path.
        /// </summary>
        private void ContentSecuritySaved(object sender, ContentSecurityEventArg e)
        {
            logger.Info($"{nameof(ContentSecuritySaved)} fired for content {e.ContentLink}");

            RunTask(async () =>
            {
                var contentItems = _contentProviderManager.Service
                    .GetChildrenRecursive(e.ContentLink)
                    .Append(e.ContentLink);

                var contentReferences = _contentVersionRepository.Service
                    .List(contentItems, _queryOption.Service.Value.ContentVersionSyncMode)
                    .Select(v => v.ContentLink)
                    .ToList();

                await IndexContentsAsync(contentReferences);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A move into the waste basket deletes the moved item and its descendants from the index;
        /// any other move re-indexes them.
        /// </summary>
        private void MovedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(MovedContent)} fired for content {e.ContentLink}");
            RunTask(async () =>
            {
                if (e is not MoveContentEventArgs eventArgs)
                {
                    return;
                }

                var content = (IChangeTrackable)e.Content;
                var itemReferences = eventArgs.Descendents.ToList();
                itemReferences.Add(eventArgs.ContentLink);

                var contentVersions = _contentVersionRepository.Service.List(itemReferences, _queryOption.Service.Value.ContentVersionSyncMode);

                //Moving to the waste basket is the same as deleting
                if (eventArgs.TargetLink.ID == ContentReference.WasteBasket.ID)
                {
                    var deleteItems = GetItemsToDelete(contentVersions);
                    await _contentIndexer.Service.DeleteAsync(deleteItems);
                    return;
                }

                // Each version is loaded and given a writable clone carrying the moved item's
                // Saved time; the links of those clones are then indexed.
                var contents = contentVersions.Select(v =>
                    {
                        var loadedContent = _contentLoader.Service.Invoke().Get<IContent>(v.ContentLink);
                        return UpdateSavedTime(loadedContent, content.Saved);
                    })
                    .ToList();
                await IndexContentsAsync(contents.Select(x => x.ContentLink));
            }).GetAwaiter().GetResult();
        }

        private void PagesConverted(object sender, ConvertedPageEventArgs e)
        {
            SyncPageConverted(e);
        }

        /// <summary>
        /// Lazy projection that loads each version's content to get its Guid; it passes no
        /// hardDeleted argument, and DeletingContentLanguage sets HardDeleted afterwards on the
        /// materialised list.
        /// </summary>
        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<ContentVersion> contentVersions)
        {
            return contentVersions.Select(v => new DeleteItemModel(
                _contentRepository.Service.Get<IContent>(v.ContentLink).ContentGuid,
                 v.ContentLink.WorkID, v.LanguageBranch, v.Status));
        }

        /// <summary>
        /// Expands each item into its ILocalizable language branches; an item without any is kept
        /// once with an empty language. For example, a page with en and sv branches gives two
        /// models and a non-localizable item gives one with "".
        /// </summary>
        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<IContent> contentItems)
        {
            var localContents = new List<IContent>();
            var nonLocalContents = new List<IContent>();
            foreach (var item in contentItems)
            {
                List<IContent> languages = _contentRepository.Service.GetLanguageBranches<IContent>(item.ContentLink)
                                        .Where(x => x is ILocalizable).ToList();
                if (languages.Any())
                {
                    localContents.AddRange(languages);
                }
                else
                {
                    nonLocalContents.Add(item);
                }
            }

            // Localized items are grouped by language. Every Guid in a group keeps its own work
            // id and status; a missing status becomes Published.
            var itemsToDelete = localContents
                .GroupBy(x => x.LanguageBranch())
                .SelectMany(x => x.Select(c => new DeleteItemModel(c.ContentGuid, c.ContentLink.WorkID, x.Key, (c as IVersionable)?.Status ?? VersionStatus.Published)))
                .ToList();

            if (nonLocalContents.Count > 0)
            {
                itemsToDelete.AddRange(nonLocalContents.Select(t => new DeleteItemModel(t.ContentGuid, t.ContentLink.WorkID, string.Empty, (t as IVersionable)?.Status ?? VersionStatus.Published)));
            }

            return itemsToDelete;
        }

        /// <summary>
        /// This handler blocks on GetResult, so exceptions from the delete
        /// propagate to the caller of the event.
        /// </summary>
        private void DeletedContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContentLanguage)} fired for content {e.ContentLink}");
            // Content type metadata is synced only after the delete finishes; in fire-and-forget
            // mode the wait returns at once and errors stay in the task runner.
            RunTask(async () =>
            {
                await DeleteContentAsync(e);
                await SyncContentTypeMetadataAsync();
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the most recently saved PreviouslyPublished version, loaded in full, or null
        /// when there is none.
        /// </summary>
        private IContent GetPreviouslyPublished(IContent content)
        {
            var publishedVersion = _contentVersionRepository.Service
                .List(content.ContentLink, VersionStatus.PreviouslyPublished)
                .OrderByDescending(x => x.Saved)
                .FirstOrDefault();

            if (publishedVersion is not null)
            {
                var previouslyPublishedContent = _contentLoader.Service.Invoke().Get<IContent>(publishedVersion.ContentLink);
                return previouslyPublishedContent;
            }
            return null;
        }

        /// <summary>
        /// After a page type conversion, re-indexes the page, its descendants when the conversion
        /// was recursive, every version allowed by the sync mode, and, if enabled, everything
        /// referencing those pages; the combined list is de-duplicated.
        /// </summary>
        private void SyncPageConverted(ConvertedPageEventArgs e)
        {
            RunTask(async () =>
            {
                try
                {
                    var affectedReferences = new List<ContentReference> { e.PageLink };

                    if (e.Recursive)
                    {
                        affectedReferences.AddRange(_contentProviderManager.Service.GetChildrenRecursive(e.PageLink)); // Get all dependencies references
                    }

                    var contentReferences = affectedReferences
                        .SelectMany(x => _contentVersionRepository.Service.GetContentVersions(x, _queryOption.Service.Value.ContentVersionSyncMode));

                    var referencesToContents = new List<ContentReference>();

                    if (_queryOption.Service.Value.SyncReferencingContents)
                    {
                        referencesToContents = affectedReferences.SelectMany(x => GetReferencesToContent(x)).ToList(); // Get all references which uses current content
                    }

                    await IndexContentsAsync(contentReferences.Concat(referencesToContents).Distinct().ToArray());
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    _loggingSender.Service.Send(LoggingType.Sync, "Exception: " + ex.Message, ex.StackTrace, LoggingLevel.Error);
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Central sync for save-based events: indexes the saved version and, if enabled, its
        /// referencing contents and related versions, then removes the superseded draft entry,
        /// waiting for all started tasks before returning.
        /// </summary>
        private void SyncContent(ContentEventArgs e, bool throughEventHub = true, bool syncVersionLanguage = false)
        {
            RunTask(async () =>
            {
                try
                {
                    var content = e.Content;
                    // Only saved event performed by user and not by system should sync to graph
                    if (content == null || !(e is SaveContentEventArgs))
                    {
                        return;
                    }

                    // A missing value counts as changed; "True" counts as changed; "False" or an
                    // unparsable value counts as unchanged.
                    var hasChanged = e.Items[HasContentChangedKey] == null
                        || (bool.TryParse(e.Items[HasContentChangedKey]?.ToString(), out var hasChange) && hasChange);

                    var taskResponses = new List<Task>();

                    var eventArgs = (SaveContentEventArgs)e;
                    var statusTransition = eventArgs.Transition;
                    var syncMode = _queryOption.Service.Value.ContentVersionSyncMode;

                    // Unchanged content is not synced again when it gets published
                    var supportedStatus = syncMode.IsStatusSupported(statusTransition.NextStatus);
                    // A publish with no detected change is skipped, while any non-publish
                    // transition with a supported status is always indexed. For example, Items
                    // false with NextStatus Published indexes nothing, though the draft deletion
                    // below can still run.
                    if ((hasChanged || statusTransition.NextStatus != VersionStatus.Published) && supportedStatus)
                    {
                        taskResponses.Add(IndexContentsAsyncInIsolatedContext(content?.ContentLink, throughEventHub));

                        if (_queryOption.Service.Value.SyncReferencingContents)
                        {
                            SynchReferencingContents(throughEventHub, content, ref taskResponses);
                        }
                        SynchOtherVersions(statusTransition, syncMode, throughEventHub, syncVersionLanguage, content, taskResponses);
                    }

                    // Content is synced from Publish so we should delete the draft if there is any
                    if (syncMode.IsSyncDraft() && syncMode.IsStatusSupported(statusTransition.CurrentStatus) && statusTransition.CurrentStatus != statusTransition.NextStatus && statusTransition.CurrentStatus != VersionStatus.Published)
                    {
                        var deleteModel = new DeleteItemModel(content.ContentGuid, content.ContentLink.WorkID,
                            content.LanguageBranch(), statusTransition.CurrentStatus, hardDeleted: true);

                        taskResponses.Add(RunTask(() => _contentIndexer.Service.DeleteAsync(deleteModel)));
                    }
                    // Blocks until every started task finishes; a failure surfaces as an
                    // AggregateException that the catch below logs.
                    Task.WaitAll(taskResponses.ToArray());
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    _loggingSender.Service.Send(LoggingType.Sync, "Exception: " + ex.Message, ex.StackTrace, LoggingLevel.Error);
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Adds tasks to the caller's list for other language versions of the same content and, on
        /// publish in All mode, for the previously published version.
        /// </summary>
        private void SynchOtherVersions(StatusTransition statusTransition, ContentVersionSyncMode syncMode,
            bool throughEventHub, bool syncVersionLanguage, IContent content, List<Task> taskResponses)
        {
            var additionalVersionContentReferences = new List<ContentReference>();
            if (syncVersionLanguage)
            {
                // By language sync , sync all other languages of same version of content
                additionalVersionContentReferences = _contentVersionRepository.Service
                    .GetContentVersions(content.ContentLink, _queryOption.Service.Value.ContentVersionSyncMode)
                    .Where(m => m != content.ContentLink)
                    .ToList();
            }

            // The other language versions are indexed with the default event hub flag, whatever
            // the caller passed.
            var additionalVersionReferenceVersions = additionalVersionContentReferences.Distinct().ToArray();
            if (additionalVersionReferenceVersions.Any())
            {
                taskResponses.Add(IndexContentsAsyncInIsolatedContext(additionalVersionReferenceVersions));
            }

            // When publishing while all versions are synced, the previously published version is synced again so that its status changes
            if (statusTransition.NextStatus == VersionStatus.Published && syncMode == ContentVersionSyncMode.All)
            {
                var expiredContent = GetPreviouslyPublished(content);

                if (expiredContent is not null)
                {
                    taskResponses.Add(IndexContentsAsyncInIsolatedContext(expiredContent.ContentLink, throughEventHub));
                }
            }
        }

        /// <summary>
        /// Routes each batch through RunTask, so in fire-and-forget mode the returned task
        /// completes immediately and Task.WaitAll in SyncContent does not wait for the indexing.
        /// </summary>
        private async Task IndexContentsAsyncInIsolatedContext(IEnumerable<ContentReference> contentRefs, bool throughEventHub = true)
        {
            await RunTask(() => IndexContentsAsync(contentRefs, throughEventHub));
        }

        /// <summary>
        /// Uses the buffered indexer only for event hub requests with a positive
        /// BufferedIndexingGracePeriod. For example, with a grace period of 0 the call becomes
        /// IndexAsync(refs, true).
        /// </summary>
        private Task IndexContentsAsync(IEnumerable<ContentReference> contentRefs, bool throughEventHub = true)
        {
            if (throughEventHub && _queryOption.Service.Value.BufferedIndexingGracePeriod > 0)
            {
                return _contentIndexer.Service.BufferedIndexAsync(contentRefs);
            }
            return _contentIndexer.Service.IndexAsync(contentRefs, throughEventHub);
        }

        private Task IndexContentsAsyncInIsolatedContext(ContentReference contentReference, bool throughEventHub = true)
        {
            return IndexContentsAsyncInIsolatedContext(new List<ContentReference> { contentReference }, throughEventHub);
        }

        /// <summary>
        /// Direct referencers (depth 1) are indexed first; referencers up to the default depth,
        /// minus those already taken, form a second batch.
        /// </summary>
        private void SynchReferencingContents(bool throughEventHub, IContent content, ref List<Task> taskResponses)
        {
            var accessibleFrom = GetReferencesToContent(content.ContentLink, maxLevelsOfReferencingContents: 1)
                .Distinct()
                .ToArray();

            if (accessibleFrom.Any())
            {
                // When many items get changed, we rebuild instead
                var rebuild = accessibleFrom.Count() <= 100 ? throughEventHub : true;
                taskResponses.Add(IndexContentsAsyncInIsolatedContext(accessibleFrom, rebuild));
            }

            // Next level references need to get synced partially to include new response data(e.g. permalink of UrlBuilder) when Slug/RouteSegment is changed.
            var nextLevelReferecne = GetReferencesToContent(content.ContentLink)
                .Distinct()
                .Except(accessibleFrom)
                .ToArray();

            if (nextLevelReferecne.Any())
            {
                // When many items get changed, we rebuild instead
                var rebuild = nextLevelReferecne.Count() <= 100 ? throughEventHub : true;
                taskResponses.Add(IndexContentsAsyncInIsolatedContext(nextLevelReferecne, rebuild));
            }
        }

        /// <summary>
        /// The content must implement IReadOnly and IChangeTrackable; otherwise the cast or the
        /// clone call throws. The loaded instance is not modified, only its clone.
        /// </summary>
        private IContent UpdateSavedTime(IContent content, DateTime savedTime)
        {
            var writable = (IChangeTrackable)((content as EPiServer.Data.Entity.IReadOnly).CreateWritableClone());
            writable.Saved = savedTime;

            return (IContent)writable;
        }

        /// <summary>
        /// Finds owners referencing the content up to the given depth, de-duplicates them, and
        /// expands each owner into its versions allowed by the sync mode in the given branch;
        /// passing null for the depth yields 0.
        /// </summary>
        private List<ContentReference> GetReferencesToContent(ContentReference contentLink, string languageBranch = null, int? maxLevelsOfReferencingContents = MaxLevelsOfReferencingContents)
        {
            return _contentRepository.Service.GetReferencesToContent(contentLink, maxLevelsOfReferencingContents.GetValueOrDefault())
                .Distinct()
                .SelectMany(m => _contentVersionRepository.Service
                    .GetContentVersions(m.OwnerID, _queryOption.Service.Value.ContentVersionSyncMode, languageBranch)).ToList();
        }

        /// <summary>
        /// The options are cloned before switching rich text to Structured, so the shared injected
        /// options keep their own format.
        /// </summary>
        private ConverterContext CreateCDContextWithXthmlAsStructured(ContentReference contentReference, string languageBranch)
        {
            var cloneOption = CloneContentApiOptions(_contentApiOptions.Service);
            if (cloneOption != null)
            {
                cloneOption.RichTextFormat = RichTextFormat.Structured;
            }

            return new ConverterContext(contentReference, string.IsNullOrEmpty(languageBranch) ? null : new CultureInfo(languageBranch), cloneOption,
                ContextMode.Default, "*", "", false);
        }

        /// <summary>
        /// Copies through a JSON round trip; it serializes the injected options, which is the same
        /// object passed in at its one call site.
        /// </summary>
        private ContentApiOptions CloneContentApiOptions(ContentApiOptions original)
        {
            if (original == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<ContentApiOptions>(JsonConvert.SerializeObject(_contentApiOptions.Service));
        }

        /// <summary>
        /// Produces the comparison form used by PublishingContent; the serialized result must
        /// contain a ContentLink object, or the WorkId assignment throws.
        /// </summary>
        private JObject ConvertToJObj(IContent content, string languageBranch)
        {
            var converterContext = CreateCDContextWithXthmlAsStructured(content.ContentLink, languageBranch);
            var convertedContentDelivery = _contentConverterResolver.Service.Resolve(content).Convert(content, converterContext);
            var contentJson = JObject.Parse(JsonConvert.SerializeObject(convertedContentDelivery));
            // Clear unnecessary properties
            contentJson["ContentLink"]["WorkId"] = 0;
            contentJson["Saved"] = DateTime.MinValue;
            contentJson["Status"] = string.Empty;

            return contentJson;
        }
    }
}
