/*
 * Keeps an external content index in step with the CMS by subscribing to content, content-type,
 * security, move, page-conversion and site-definition events and forwarding each change to the
 * indexer, the site-definition indexer or the content-type client. Deletions run in two phases: a
 * "Deleting…" handler builds the list of index entries while the content still exists and stores
 * it in the event's Items under IndexIdsToDeleteKey, and the matching "Deleted…" handler reads
 * that list back through DeleteContent. Draft-related handlers are added and removed only when the
 * query options allow syncing draft content, so that flag decides which version statuses reach the
 * index. Start-page language changes and content-type changes also resend all content-type
 * metadata.
 */
namespace Dalnonix.ContentGraph.Cms.Core
{
    using Configuration;
    using EPiServer;
    using EPiServer.Cms.Shell;
    using EPiServer.Core;
    using EPiServer.DataAbstraction;
    using EPiServer.Framework;
    using EPiServer.Framework.Initialization;
    using EPiServer.Logging.Compatibility;
    using EPiServer.ServiceLocation;
    using EPiServer.Web;
    using EPiServer.Web.Routing;
    using Models;
    using Dalnonix.ContentGraph.Core;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web.Mvc;
    using Core = Dalnonix.ContentGraph.Core;

    /// <summary>
    /// Runs after FrameworkInitialization, so the injected CMS services and option objects can be
    /// resolved when Initialize runs.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(FrameworkInitialization))]
    public class EventIndexingInitialization : IConfigurableModule, IInitializableModule
    {
        private readonly Injected<EventIndexingOptions> _eventIndexingOptions;
        private readonly Injected<QueryOptions> _queryOptions;
        private readonly Injected<IContentEvents> _contentEvents;
        private readonly Injected<ISiteDefinitionEvents> _siteDefinitionEvents;
        private readonly Injected<IContentSecurityRepository> _contentSecurityRepository;
        private readonly Injected<IContentRepository> _contentRepository;
        private readonly Injected<IContentVersionRepository> _contentVersionRepository;
        private readonly Injected<IContentLoader> _contentLoader;
        private readonly Injected<IContentIndexer> _contentIndexer;
        private readonly Injected<SiteDefinitionIndexer> _siteDefinitionIndexer;
        private readonly Injected<IClient> _client;
        private readonly Injected<ContentTypeSerializer> _contentTypeSerializer;
        private readonly Injected<LoggingSender> _loggingSender;
        private readonly Injected<ISiteDefinitionRepository> _siteDefinitionRepository;
        private readonly Injected<IStackTraceService> _stackTraceService;

        /// <summary>
        /// Set only at the end of RegisterEventHandlersForIndexing; lets Uninitialize skip
        /// unsubscribing when indexing was disabled and nothing was attached.
        /// </summary>
        private bool _eventsRegistered = false;

        protected static readonly ILog logger = LogManager.GetLogger(typeof(EventIndexingInitialization));
        /// <summary>
        /// Version statuses that are indexed or removed from the index when drafts are allowed;
        /// without drafts, GetVersions and MovedContent narrow the set to Published only.
        /// </summary>
        private static VersionStatus[] _supportedVersionStatus = { VersionStatus.Published, VersionStatus.CheckedOut, VersionStatus.CheckedIn, VersionStatus.AwaitingApproval, VersionStatus.Rejected, VersionStatus.PreviouslyPublished };
        /// <summary>
        /// Items key shared by each Deleting/Deleted handler pair: the first stores a list of
        /// DeleteItemModel, the second reads it through DeleteContent.
        /// </summary>
        private const string IndexIdsToDeleteKey = "indexIdsToDelete";
        /// <summary>
        /// Items flag set by CreatedContentLanguage; CheckedOutContent returns early when it holds
        /// a value that parses as true.
        /// </summary>
        private const string IsSyncedContent = "IsSyncedContent";

        public void Initialize(InitializationEngine context)
        {
            // Other host types get no event handlers, no route mapping and no sync at init.
            if (context.HostType == HostType.WebApplication || context.HostType == HostType.LegacyMirroringAppDomain)
            {
                if (_eventIndexingOptions.Service.Enable)
                {
                    RegisterEventHandlersForIndexing();
                }

                // Attribute routes are mapped for these hosts whether or not event indexing is
                // enabled.
                Global.RoutesRegistered += (sender, e) => { e.Routes.MapMvcAttributeRoutes(); };

                // Deferred to InitComplete so the content-type and site repositories are fully
                // available; the metadata task is started but not awaited, while site settings are
                // indexed synchronously.
                context.InitComplete += (obj, e) =>
                {
                    if (_eventIndexingOptions.Service.SyncContentTypesOnInit)
                    {
                        SyncContentTypeMetadataAsync();

                        SyncSiteSettings();
                    }
                };
            }
        }

        public void Uninitialize(InitializationEngine context)
        {
            if (_eventsRegistered)
                UnRegisterEventHandlersForIndexing();
        }

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // Registers QueryOptionsTransform.Transform to adjust QueryOptions whenever the
            // container resolves it; the AllowSyncDraftContent flag read throughout this class
            // comes from those options.
            context.Services.Configure<QueryOptions>(QueryOptionsTransform.Transform);
        }

        private void RegisterEventHandlersForIndexing()
        {
            // These six handlers deal with non-published states, so they are attached only when
            // drafts may be synced; UnRegisterEventHandlersForIndexing checks the same flag to
            // detach them.
            if (_queryOptions.Service.AllowSyncDraftContent)
            {
                _contentEvents.Service.CheckedOutContent += CheckedOutContent;
                _contentEvents.Service.RequestedApproval += RequestedApproval;
                _contentEvents.Service.RejectedContent += RejectedContent;
                _contentEvents.Service.DeletingContentVersion += DeletingContentVersion;
                _contentEvents.Service.DeletedContentVersion += DeletedContentVersion;
                _contentEvents.Service.CheckedInContent += CheckedInContent;
            }

            _contentEvents.Service.PublishedContent += PublishedContent;
            _contentEvents.Service.DeletingContent += DeletingContent;
            _contentEvents.Service.DeletedContent += DeletedContent;
            _contentSecurityRepository.Service.ContentSecuritySaved += ContentSecuritySaved;
            _contentEvents.Service.MovedContent += MovedContent;
            // PageTypeConverter, ContentTypeRepository and PropertyDefinitionRepository events are
            // static, so these subscriptions are not tied to one injected instance.
            PageTypeConverter.PagesConverted += PagesConverted;
            ContentTypeRepository.ContentTypeSaved += ContentTypeRepository_ContentTypeSaved;
            ContentTypeRepository.ContentTypeDeleted += ContentTypeRepository_ContentTypeDeleted;
            PropertyDefinitionRepository.PropertyDefinitionDeleted += PropertyDefinitionRepository_PropertyDefinitionDeleted;

            _contentEvents.Service.CreatedContentLanguage += CreatedContentLanguage;
            _contentEvents.Service.DeletingContentLanguage += DeletingContentLanguage;
            _contentEvents.Service.DeletedContentLanguage += DeletedContentLanguage;

            _siteDefinitionEvents.Service.SiteCreated += SiteChange;
            _siteDefinitionEvents.Service.SiteUpdated += SiteChange;
            _siteDefinitionEvents.Service.SiteDeleted += SiteDeleted;

            _eventsRegistered = true;
        }

        private void CreatedContentLanguage(object sender, ContentEventArgs e)
        {
            // Start-page check first: a new language on a site start page triggers a blocking
            // resend of content-type metadata.
            logger.Info($"{nameof(CreatedContentLanguage)} fired for content {e.ContentLink}");
            SyncContentType(e);

            if (_queryOptions.Service.AllowSyncDraftContent)
            {
                // throughEventHub is false and syncVersionLanguage is true here; the flag written
                // next tells CheckedOutContent that this content was already synced.
                SyncContent(e, false, true);
                e.Items[IsSyncedContent] = true;
            }
        }

        private void SiteDeleted(object sender, SiteDefinitionEventArgs e)
        {
            // Removes index entries keyed by the site's Id, with no work ID, an empty language and
            // no status; the returned task is not awaited.
            DeleteItemModel deleteItemModel = new DeleteItemModel(e.Site.Id, null, string.Empty, null);
            _contentIndexer.Service.DeleteAsync(deleteItemModel);
        }

        private void SiteChange(object sender, SiteDefinitionEventArgs e)
        {
            SyncSiteSettings();
        }

        private void SyncSiteSettings()
        {
            // Blocks the calling thread until all site definitions have been indexed, so site
            // create and update events wait for the indexer.
            _siteDefinitionIndexer.Service.IndexAsync().GetAwaiter().GetResult();
        }

        private void PropertyDefinitionRepository_PropertyDefinitionDeleted(object sender, EventArgs e)
        {
            // Property, type-deleted and type-saved events all resend the full content-type JSON
            // rather than a diff; the task is started without awaiting.
            SyncContentTypeMetadataAsync();
        }

        private void ContentTypeRepository_ContentTypeDeleted(object sender, ContentTypeEventArgs e)
        {
            SyncContentTypeMetadataAsync();
        }

        private void ContentTypeRepository_ContentTypeSaved(object sender, ContentTypeEventArgs e)
        {
            SyncContentTypeMetadataAsync();
        }

        private void UnRegisterEventHandlersForIndexing()
        {
            // Reads the same flag used at registration, so changing AllowSyncDraftContent between
            // the two calls would leave draft handlers attached or attempt to detach ones never
            // added.
            if (_queryOptions.Service.AllowSyncDraftContent)
            {
                _contentEvents.Service.CheckedOutContent -= CheckedOutContent;
                _contentEvents.Service.RequestedApproval -= RequestedApproval;
                _contentEvents.Service.RejectedContent -= RejectedContent;
                _contentEvents.Service.DeletingContentVersion -= DeletingContentVersion;
                _contentEvents.Service.DeletedContentVersion -= DeletedContentVersion;
                _contentEvents.Service.CheckedInContent -= CheckedInContent;
            }

            _contentEvents.Service.PublishedContent -= PublishedContent;
            _contentEvents.Service.DeletingContentLanguage -= DeletingContentLanguage;
            _contentEvents.Service.DeletedContentLanguage -= DeletedContentLanguage;
            _contentEvents.Service.CreatedContentLanguage -= CreatedContentLanguage;
            _contentEvents.Service.DeletingContent -= DeletingContent;
            _contentEvents.Service.DeletedContent -= DeletedContent;
            _contentSecurityRepository.Service.ContentSecuritySaved -= ContentSecuritySaved;
            _contentEvents.Service.MovedContent -= MovedContent;
            PageTypeConverter.PagesConverted -= PagesConverted;
            ContentTypeRepository.ContentTypeSaved -= ContentTypeRepository_ContentTypeSaved;
            ContentTypeRepository.ContentTypeDeleted -= ContentTypeRepository_ContentTypeDeleted;
            PropertyDefinitionRepository.PropertyDefinitionDeleted -= PropertyDefinitionRepository_PropertyDefinitionDeleted;

            _siteDefinitionEvents.Service.SiteCreated -= SiteChange;
            _siteDefinitionEvents.Service.SiteUpdated -= SiteChange;
            _siteDefinitionEvents.Service.SiteDeleted -= SiteDeleted;
        }

        private void RejectedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(RejectedContent)} fired for content {e.ContentLink}");
            SyncContent(e, false);
        }

        private void RequestedApproval(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(RequestedApproval)} fired for content {e.ContentLink}");
            SyncContent(e, false);
        }

        private void CheckedInContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(CheckedInContent)} fired for content {e.ContentLink}");
            SyncContent(e, false);
        }

        /// <summary>
        /// Serializes every content type to one JSON payload and sends it through the client.
        /// Exceptions are caught here and reported as ComponentLifecycle errors, which matters
        /// because callers fire this without awaiting it.
        /// </summary>
        private async Task SyncContentTypeMetadataAsync()
        {
            try
            {
                var stringContent = _contentTypeSerializer.Service.CreateJsonForContentTypes();
                await _client.Service.SendContentTypeAsync(stringContent);
            }
            catch (Exception e)
            {
                _loggingSender.Service.Send(Core.LoggingType.ComponentLifecycle, "Exception: " + e.Message,
                    e.StackTrace, Core.LoggingLevel.Error);
            }
        }

        private void CheckedOutContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(CheckedOutContent)} fired for content {e.ContentLink}");
            // A missing flag or a value that does not parse as true falls through to the status
            // check.
            if (e.Items[IsSyncedContent] != null)
            {
                bool.TryParse(e.Items[IsSyncedContent].ToString(), out bool isSyncedContent);
                if (isSyncedContent) return;
            }

            // Syncs only when the content is IVersionable and now in CheckedOut; other content
            // passes the check as null and is skipped.
            if ((e.Content as IVersionable)?.Status == VersionStatus.CheckedOut)
            {
                SyncContent(e, false);
            }
        }

        private void PublishedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(PublishedContent)} fired for content {e.ContentLink}");
            // Publishes made from the editing UI are indexed directly (throughEventHub false);
            // publishes from any other code path go through the event hub.
            var changeFromUIInCurrentStack = _stackTraceService.Service.IsChangedFromUI();
            SyncContent(e, !changeFromUIInCurrentStack);
        }

        private void DeletingContentVersion(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContentVersion)} fired for content {e.ContentLink}");
            // Loaded before deletion because the version cannot be read once DeletedContentVersion
            // fires; non-versionable content counts as Published.
            var content = _contentLoader.Service.Get<IContent>(e.ContentLink);
            var versionStatus = (content as IVersionable)?.Status ?? VersionStatus.Published;
            if (_supportedVersionStatus.Contains(versionStatus))
            {
                var deleteItemModels = new List<DeleteItemModel>
                {
                    new DeleteItemModel(content.ContentGuid, content.ContentLink.WorkID, content.LanguageBranch(),
                        versionStatus)
                };
                // Only one entry is stored, for this version's work ID and language; an
                // unsupported status stores nothing, so DeletedContentVersion deletes nothing.
                e.Items[IndexIdsToDeleteKey] = deleteItemModels;
            }
        }

        private void DeletedContentVersion(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContentVersion)} fired for content {e.ContentLink}");
            DeleteContent(e);
        }

        private void DeletingContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContentLanguage)} fired for content {e.ContentLink}");
            // Any other argument type leaves Items unset, and DeletedContentLanguage then finds an
            // empty list.
            if (!(e is ContentLanguageEventArgs contentLanguageEventArgs))
                return;

            // Collects only versions in the language being removed whose status passes the draft
            // filter, and materializes the models before the branch disappears.
            var contentVersionsToDelete = GetVersions(new List<IContent> {e.Content}, contentLanguageEventArgs.Language.Name);
            e.Items[IndexIdsToDeleteKey] = GetItemsToDelete(contentVersionsToDelete).ToList();
        }

        private void DeletedContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContentLanguage)} fired for content {e.ContentLink}");
            DeleteContent(e);
            // Runs after the delete so a start page losing a language also resends content-type
            // metadata.
            SyncContentType(e);
        }

        private void DeletingContent(object sender, DeleteContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContent)} fired for content {e.ContentLink}");
            // Falls back to the repository when the event carries no content instance.
            var contentToDeleteIndex = e.Content ?? _contentRepository.Service.Get<IContent>(e.ContentLink);
            var content = new List<IContent>{contentToDeleteIndex};
            if (e.DeletedDescendents.Any())
            {
                // Descendants are loaded in the deleted item's language, or in the invariant
                // culture when it has none.
                var culture = (contentToDeleteIndex as ILocale)?.Language ?? CultureInfo.InvariantCulture;
                var descendants = _contentRepository.Service.GetItems(e.DeletedDescendents, culture);
                content.AddRange(descendants);
            }

            // Expanded to every localizable language branch and materialized now, while the items
            // still exist.
            var deleteItemModels = GetItemsToDelete(content).ToList();
            e.Items[IndexIdsToDeleteKey] = deleteItemModels;
        }

        private void DeletedContent(object sender, DeleteContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContent)} fired for content {e.ContentLink}");
            DeleteContent(e);
        }

        private void ContentSecuritySaved(object sender, ContentSecurityEventArg e)
        {
            logger.Info($"{nameof(ContentSecuritySaved)} fired for content {e.ContentLink}");
            // Security changes cascade to all descendants, so the whole subtree plus the changed
            // node is reindexed in the invariant culture.
            var contentToIndex = _contentLoader.Service
                .GetDescendents(e.ContentLink)
                .Append(e.ContentLink);
            var contents = _contentLoader.Service.GetItems(contentToIndex, CultureInfo.InvariantCulture);
            _contentIndexer.Service.IndexAsync(contents, true);
        }

        private void MovedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(MovedContent)} fired for content {e.ContentLink}");
            if (!(e is MoveContentEventArgs item))
                return;

            // Cast up front; its Saved timestamp is copied onto every cloned version in the draft
            // branch below.
            var changeTrackable = ((IChangeTrackable) e.Content);
            // Lazy sequence of descendants followed by the moved item; it is enumerated only when
            // the indexer or delete call consumes it.
            var content = _contentLoader
                .Service.GetItems(item.Descendents, CultureInfo.InvariantCulture)
                .Append(item.Content);

            // Only the ID is compared, so a move into the wastebasket removes index entries for
            // the subtree instead of reindexing it.
            if (item.TargetLink.ID == ContentReference.WasteBasket.ID)
            {
                // Same status filter as GetVersions; null version entries are dropped before
                // building delete models.
                var versionStatusNeeded = _queryOptions.Service.AllowSyncDraftContent ? _supportedVersionStatus : new []{VersionStatus.Published};
                var versions = content
                    .SelectMany(c => _contentVersionRepository.Service.List(c.ContentLink))
                    .Where(v => v != null && versionStatusNeeded.Contains(v.Status))
                    .ToList();
                var deleteItemModels = GetItemsToDelete(versions);
                _contentIndexer.Service.DeleteAsync(deleteItemModels);
            }
            else
            {
                if (_queryOptions.Service.AllowSyncDraftContent)
                {
                    // Each listed version is loaded, cloned as writable and stamped with the moved
                    // item's Saved value. For example, a page with a published and a checked-out
                    // version yields two clones, both carrying the move's timestamp.
                    content = content
                        .SelectMany(c => _contentVersionRepository.Service.List(c.ContentLink))
                        .Select(v => _contentLoader.Service.Get<IContent>(v.ContentLink))
                        .Where(c => c != null)
                        .Select(c =>
                        {
                            var writableContent = (IChangeTrackable) ((IReadOnly) c).CreateWritableClone();
                            writableContent.Saved = changeTrackable.Saved;
                            return (IContent) writableContent;
                        });
                }

                _contentIndexer.Service.IndexAsync(content, true);
            }
        }

        private void PagesConverted(object sender, ConvertedPageEventArgs e)
        {
            logger.Info($"{nameof(PagesConverted)} fired for content {e.PageLink}");
            IEnumerable<IContent> content;
            // A recursive conversion reindexes the whole subtree; otherwise only the converted
            // page is reindexed.
            if (e.Recursive)
            {
                var contentLinks = _contentLoader.Service
                    .GetDescendents(e.PageLink)
                    .Append(e.PageLink);
                content = _contentLoader.Service.GetItems(contentLinks, CultureInfo.InvariantCulture);
            }
            else
            {
                content = _contentLoader.Service.GetItems(new[] {e.PageLink}, CultureInfo.InvariantCulture);
            }

            _contentIndexer.Service.IndexAsync(content, true);
        }

        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<ContentVersion> contentVersions)
        {
            // Lazy; each version's content is loaded again when enumerated to obtain its
            // ContentGuid, so callers needing the data before a delete call ToList.
            return contentVersions.Select(v => new DeleteItemModel(_contentRepository.Service.Get<IContent>(v.ContentLink).ContentGuid,
                v.ContentLink.WorkID, v.LanguageBranch, v.Status));
        }

        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<IContent> contentItems)
        {
            var localizableContents = new List<IContent>();
            var otherContents = new List<IContent>();
            foreach (var content in contentItems)
            {
                // Collects every language branch that is ILocalizable; content without such
                // branches is kept as-is and later gets an empty language.
                var localizables = _contentRepository.Service.GetLanguageBranches<IContent>(content.ContentLink).Where(x => x is ILocalizable).ToList();
                if (localizables.Any())
                {
                    localizableContents.AddRange(localizables);
                }
                else
                {
                    otherContents.Add(content);
                }
            }

            // Within each language group the GUID, work ID and status sequences come from the same
            // items in the same order, so the two Zips pair them one-to-one. Example: a page with
            // en and sv branches gives two models, one per language, and a non-versionable branch
            // is recorded as Published.
            var deleteItems = localizableContents
                .GroupBy(x => x.LanguageBranch())
                .Select(x => new
                {
                    Language = x.Key,
                    Guids = x.Select(c => c.ContentGuid),
                    Status = x.Select(e => (e as IVersionable)?.Status),
                    WorkID = x.Select(f => f.ContentLink.WorkID)
                })
                .SelectMany(t => t.Guids.Zip(t.WorkID, (guid, workId) => new { guid, workId }).Zip(t.Status, (g, status) => new DeleteItemModel(g.guid, g.workId, t.Language, status ?? VersionStatus.Published)))
                .ToList();

            if (otherContents.Count > 0)
            {
                deleteItems.AddRange(otherContents.Select(t => new DeleteItemModel(t.ContentGuid, t.ContentLink.WorkID, string.Empty, (t as IVersionable)?.Status ?? VersionStatus.Published)));
            }

            return deleteItems;
        }

        private void DeleteContent(ContentEventArgs e)
        {
            // When no Deleting handler stored a list, an empty one is used and no delete call is
            // made.
            var indexIdsToDelete = !e.Items.Contains(IndexIdsToDeleteKey) ? new List<DeleteItemModel>() : (IList<DeleteItemModel>)e.Items[IndexIdsToDeleteKey];
            if (indexIdsToDelete.Any())
            {
                _contentIndexer.Service.DeleteAsync(indexIdsToDelete);
            }
        }

        /// <summary>
        /// Picks the PreviouslyPublished version with the latest Saved time and loads that
        /// version's content; returns null when there is none.
        /// </summary>
        private IContent GetPreviouslyPublished(IContent content)
        {
            ContentVersion latestPublishedVersion = null;
            foreach (var version in _contentVersionRepository.Service.List(content.ContentLink).Where(x =>
                x.Status == VersionStatus.PreviouslyPublished).OrderByDescending(x => x.Saved))
            {
                latestPublishedVersion = version;
                break;
            }

            if (latestPublishedVersion == null)
            {
                return null;
            }

            return _contentLoader.Service.Get<IContent>(latestPublishedVersion.ContentLink);
        }

        /// <summary>
        /// Expects e to be a SaveContentEventArgs, since Transition is read from the cast result.
        /// Indexes the content when its next status is supported and, with drafts enabled, drops
        /// the index entry for the status it leaves.
        /// </summary>
        private void SyncContent(ContentEventArgs e, bool throughEventHub = true, bool syncVersionLanguage = false)
        {
            var saveEvent = e as SaveContentEventArgs;
            var content = e.Content;
            if (content != null)
            {
                if (_supportedVersionStatus.Contains(saveEvent.Transition.NextStatus))
                {
                    // On publish, with drafts enabled, the newest previously published version is
                    // reindexed too, so its entry reflects its new status.
                    if (saveEvent.Transition.NextStatus == VersionStatus.Published)
                    {
                        //fetch previous published version and reindex it
                        if (_queryOptions.Service.AllowSyncDraftContent)
                        {
                            var previouslyPublished = GetPreviouslyPublished(content);
                            if (previouslyPublished != null)
                            {
                                _contentIndexer.Service.IndexAsync(new List<IContent>{ previouslyPublished }, throughEventHub);
                            }
                        }
                    }

                    _contentIndexer.Service.IndexAsync(content, throughEventHub, syncVersionLanguage);
                }
            }

            // This cleanup runs even when content is null, but the delete itself then does
            // nothing.
            if (_queryOptions.Service.AllowSyncDraftContent)
            {
                if (_supportedVersionStatus.Contains(saveEvent.Transition.CurrentStatus))
                {
                    // Example: CheckedOut to AwaitingApproval deletes the entry keyed on the
                    // CheckedOut status for this work ID and language; a transition out of
                    // Published deletes nothing, and neither does one where the status is
                    // unchanged.
                    if (saveEvent.Transition.CurrentStatus != saveEvent.Transition.NextStatus)
                    {
                        if (saveEvent.Transition.CurrentStatus != VersionStatus.Published && content != null)
                        {
                            var deleteItemModel = new DeleteItemModel(content.ContentGuid, content.ContentLink.WorkID, content.LanguageBranch(), saveEvent.Transition.CurrentStatus);
                            _contentIndexer.Service.DeleteAsync(deleteItemModel);
                        }
                    }
                }
            }
        }

        private IEnumerable<ContentVersion> GetVersions(IEnumerable<IContent> contents, string languageBranch = null)
        {
            // With drafts disabled only Published versions qualify; a null languageBranch is
            // passed straight through to the version repository.
            var versionStatusNeeded = _queryOptions.Service.AllowSyncDraftContent ? _supportedVersionStatus : new[] { VersionStatus.Published };
            return contents
                .SelectMany(c => _contentVersionRepository.Service.List(c.ContentLink, languageBranch))
                .Where(v => v != null && versionStatusNeeded.Contains(v.Status))
                .ToList();
        }

        private void SyncContentType(ContentEventArgs e)
        {
            var startPageContentLinks = _siteDefinitionRepository.Service.List().Select(x => x.StartPage);
            // CompareToIgnoreWorkID lets any version of a start page match.
            if (startPageContentLinks.Any(startPageContentLink => e.ContentLink.CompareToIgnoreWorkID(startPageContentLink)))
            {
                // Blocks until the metadata has been sent, unlike the content-type event handlers,
                // which do not wait.
                Task.Run(async () => await SyncContentTypeMetadataAsync())
                    .GetAwaiter().GetResult();
            }
        }
    }
}
