/*
 * Hooks CMS events for content, versions, languages, access rights, content types and site
 * definitions, and turns each into index or delete calls on the indexer services. Initialize
 * subscribes the handlers only for web application or test hosts, and only when the Enable option
 * is set. Draft-related events are subscribed only when AllowSyncDraftContent is true. Deletes run
 * in two steps: each "Deleting" handler builds the list of index entries while the content still
 * exists and parks it in the event's Items, and the matching "Deleted" handler reads that list
 * back and sends it. Content type syncs that fire before InitComplete are held back by a flag and
 * run once initialization ends.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Data.Entity;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Initialization;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Models;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.Query.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core
{

    [InitializableModule]
    [ModuleDependency(typeof(CmsCoreInitialization))]
    public class EventIndexingInitialization : IConfigurableModule, IInitializableModule
    {
        /// <summary>
        /// Each Injected field resolves its service lazily through the service locator on first use
        /// of Service, so no dependency is needed at construction time.
        /// </summary>
        private readonly Injected<EventIndexingOptions> _eventIndexingOptions;
        private readonly Injected<IContentEvents> _contentEvents;
        private readonly Injected<ISiteDefinitionEvents> _siteDefinitionEvents;
        private readonly Injected<IContentSecurityRepository> _contentSecurityRepository;
        private readonly Injected<IContentRepository> _contentRepository;
        private readonly Injected<IContentVersionRepository> _contentVersionRepository;
        /// <summary>
        /// This is a ServiceAccessor, so every use calls Service() to get the loader rather than
        /// holding one instance.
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

        /// <summary>
        /// Set at the end of subscription and cleared at the end of unsubscription, so Uninitialize
        /// only unsubscribes when subscribing actually happened.
        /// </summary>
        private bool _eventsRegistered = false;
        /// <summary>
        /// Stays false until the InitComplete callback runs; SyncContentTypeMetadataAsync does
        /// nothing but set the deferral flag while it is false.
        /// </summary>
        private bool _initComplete = false;

        //Content type changes that happen before initialization is complete are synced once it completes.
        private bool _contentTypeChangesTriggedDuringInit = false;

        protected static readonly ILog logger = LogManager.GetLogger(typeof(EventIndexingInitialization));

        /// <summary>
        /// Published and CheckedOut are the only transitions SyncContent indexes;
        /// GetSupportedVersions also returns this same array when draft sync is allowed.
        /// </summary>
        private static VersionStatus[] _supportedVersionStatus = { VersionStatus.Published, VersionStatus.CheckedOut };
        /// <summary>
        /// Key in the event's Items dictionary that carries the List of DeleteItemModel from a
        /// "Deleting" handler to its "Deleted" or DeleteContent counterpart.
        /// </summary>
        private const string IndexIdsToDeleteKey = "indexIdsToDelete";
        /// <summary>
        /// CreatedContentLanguage stores true under this key after it syncs, and CheckedOutContent
        /// returns early when it finds that value on the same event args.
        /// </summary>
        private const string IsSyncedContent = "IsSyncedContent";

        public void Initialize(InitializationEngine context)
        {
            // Other host types get neither the handlers nor the InitComplete callback, so nothing
            // is indexed from them.
            if (context.HostType == EPiServer.Framework.Initialization.HostType.TestFramework || context.HostType == HostType.WebApplication)
            {
                if (_eventIndexingOptions.Service.Enable)
                {
                    RegisterEventHandlersForIndexing();
                }

                // Runs once the whole initialization engine is done, so a content type index
                // started here sees every content type that was registered during startup.
                context.InitComplete += (o, e) =>
                {
                    _initComplete = true;
                    if (_contentTypeChangesTriggedDuringInit || _eventIndexingOptions.Service.SyncContentTypesOnInit)
                    {
                        // The returned task is discarded; SyncContentTypeMetadataAsync catches its
                        // own exceptions and reports them through the logging sender.
                        SyncContentTypeMetadataAsync();
                        // Unlike the content type sync, this call blocks until the site definition
                        // index finishes.
                        SyncSiteSettings();
                    }
                };
            }
        }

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

        private void RegisterEventHandlersForIndexing()
        {
            // The draft-only handlers depend on the option's value at this moment; unsubscribing
            // reads the option again, so the two must agree for clean removal.
            if (_queryOption.Service.Value.AllowSyncDraftContent)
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
            // PagesConverted and the repository events below are static, so these subscriptions
            // stay attached across instances until they are removed explicitly.
            PageTypeConverter.PagesConverted += PagesConverted;

            //Content type and property definition events
            EPiServer.DataAbstraction.ContentTypeRepository.ContentTypeSaved += ContentTypeRepository_ContentTypeSaved;
            EPiServer.DataAbstraction.ContentTypeRepository.ContentTypeDeleted += ContentTypeRepository_ContentTypeDeleted;
            EPiServer.DataAbstraction.PropertyDefinitionRepository.PropertyDefinitionSaved += PropertyDefinitionRepository_PropertyDefinitionSaved;

            //Multilingual event
            _contentEvents.Service.CreatedContentLanguage += CreatedContentLanguage;
            _contentEvents.Service.DeletingContentLanguage += DeletingContentLanguage;
            _contentEvents.Service.DeletedContentLanguage += DeletedContentLanguage;


            //Site settings
            _siteDefinitionEvents.Service.SiteCreated += SiteChange;
            _siteDefinitionEvents.Service.SiteUpdated += SiteChange;
            _siteDefinitionEvents.Service.SiteDeleted += SiteDeleted;
            // Marked only after every subscription succeeded; an exception above leaves the flag
            // false and Uninitialize then skips unsubscribing.
            _eventsRegistered = true;
        }

        /// <summary>
        /// Content type metadata is synced first, and only when the content is a site start page;
        /// draft content is then indexed with the language-version flag set.
        /// </summary>
        private void CreatedContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(CreatedContentLanguage)} fired for content {e.ContentLink}");
            SyncContentType(e);
            if (_queryOption.Service.Value.AllowSyncDraftContent)
            {
                SyncContent(e, false, true);
                // Prevents CheckedOutContent from indexing this content again when it sees the
                // same event args.
                e.Items[IsSyncedContent] = true;
            }
        }

        private void SiteDeleted(object sender, SiteDefinitionEventArgs e)
        {
            // The entry is identified by the site Id alone, with no work ID, an empty language and
            // no status; the returned task is not awaited.
            DeleteItemModel deleteItemModel = new DeleteItemModel(e.Site.Id, null, string.Empty, null);
            _contentIndexer.Service.DeleteAsync(deleteItemModel);
        }

        private void CheckedInContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(CheckedInContent)} fired for content {e.ContentLink}");
            SyncContent(e, false, false);
        }

        private void SiteChange(object sender, SiteDefinitionEventArgs e)
        {
            SyncSiteSettings();
        }

        /// <summary>
        /// GetAwaiter().GetResult() blocks the calling event, so any exception from the indexer
        /// surfaces in the code that raised the site or init event.
        /// </summary>
        private void SyncSiteSettings()
        {
            _siteDefinitionIndexer.Service.IndexAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Every property definition save, content type save and content type delete triggers a
        /// full content type metadata sync.
        /// </summary>
        private void PropertyDefinitionRepository_PropertyDefinitionSaved(object sender, EventArgs e)
        {
            SyncContentTypeMetadataAsync();
        }

        private void ContentTypeRepository_ContentTypeDeleted(object sender, EPiServer.DataAbstraction.ContentTypeEventArgs e)
        {
            SyncContentTypeMetadataAsync();
        }

        private void ContentTypeRepository_ContentTypeSaved(object sender, EPiServer.DataAbstraction.ContentTypeEventArgs e)
        {
            SyncContentTypeMetadataAsync();
        }

        private void UnRegisterEventHandlersForIndexing()
        {
            if (_queryOption.Service.Value.AllowSyncDraftContent)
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

            EPiServer.DataAbstraction.ContentTypeRepository.ContentTypeSaved -= ContentTypeRepository_ContentTypeSaved;
            EPiServer.DataAbstraction.ContentTypeRepository.ContentTypeDeleted -= ContentTypeRepository_ContentTypeDeleted;
            EPiServer.DataAbstraction.PropertyDefinitionRepository.PropertyDefinitionSaved -= PropertyDefinitionRepository_PropertyDefinitionSaved;

            _siteDefinitionEvents.Service.SiteCreated -= SiteChange;
            _siteDefinitionEvents.Service.SiteUpdated -= SiteChange;
            _siteDefinitionEvents.Service.SiteDeleted -= SiteDeleted;
            _eventsRegistered = false;
        }

        private void RejectedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(RejectedContent)} fired for content {e.ContentLink}");
            SyncContent(e, false, false);
        }

        private void RequestedApproval(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(RequestedApproval)} fired for content {e.ContentLink}");
            SyncContent(e, false, false);
        }

        /// <summary>
        /// Returns a Task but catches every exception itself, so callers that drop the task lose no
        /// error report.
        /// </summary>
        private async Task SyncContentTypeMetadataAsync()
        {
            try
            {
                // Before initialization ends, only the flag is recorded; the InitComplete callback
                // sees it and runs the sync then.
                if (!_initComplete)
                {
                    _contentTypeChangesTriggedDuringInit = true;
                    return;
                }
                await _contentTypeIndexer.Service.IndexAsync();
            }
            catch (Exception ex)
            {
                _loggingSender.Service.Send(LoggingType.WriteLog, $"Exception: {ex.Message}", ex.StackTrace, LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Indexes checked-out drafts unless CreatedContentLanguage already synced them for these
        /// event args.
        /// </summary>
        private void CheckedOutContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(CheckedOutContent)} fired for content {e.ContentLink}");

            if (e.Items[IsSyncedContent] != null)
            {
                // The stored value is turned into a string and parsed; anything that is not "True"
                // or "False" fails the parse and leaves isSyncedContent false.
                bool.TryParse(e.Items[IsSyncedContent].ToString(), out bool isSyncedContent);
                if (isSyncedContent)
                {
                    return;
                }
            }

            // Only content whose loaded status is CheckedOut is synced; other versionable statuses
            // and non-versionable content are ignored.
            if (e.Content is IVersionable versionable && versionable.Status == VersionStatus.CheckedOut)
            {
                SyncContent(e, false, false);
            }
        }

        private void PublishedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(PublishedContent)} fired for content {e.ContentLink}");
            // The negated result is passed as throughEventHub, so a publish reported as changed
            // from the UI is indexed with throughEventHub false and any other publish with true.
            var isChangedFromPageProperties = _stackTraceService.Service.IsChangedFromUI();
            SyncContent(e, !isChangedFromPageProperties);
        }

        private void DeletingContentVersion(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContentVersion)} fired for content {e.ContentLink}");
            // Loads the version before it is removed; after deletion the data needed for its index
            // entry would no longer be available.
            var _content = _contentLoader.Service().Get<IContent>(e.ContentLink);
            // Content that is not IVersionable is treated as Published, which picks the published
            // index entry for removal.
            VersionStatus status = (_content as IVersionable)?.Status ?? VersionStatus.Published;
            e.Items[IndexIdsToDeleteKey] = new List<DeleteItemModel>() { new DeleteItemModel(_content.ContentGuid, _content.ContentLink.WorkID, _content.LanguageBranch(), status) };
        }

        private void DeletedContentVersion(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContentVersion)} fired for content {e.ContentLink}");
            DeleteContent(e);
        }

        private void DeletingContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContentLanguage)} fired for content {e.ContentLink}");
            // Only language-specific event args carry the language name that is needed, so any
            // other args type is ignored.
            if (!(e is ContentLanguageEventArgs contentLanguageEventArgs))
            {
                return;
            }

            IEnumerable<ContentVersion> versions = GetVersions(new List<IContent>() { e.Content }, contentLanguageEventArgs.Language.Name);
            // ToList runs the repository lookups in GetItemsToDelete now, while the language
            // branch still exists, instead of when the Deleted handler reads the list.
            e.Items[IndexIdsToDeleteKey] = GetItemsToDelete(versions).ToList();
        }

        private void DeleteContent(ContentEventArgs e)
        {
            // A missing key gives an empty list and no indexer call; the stored value is cast to
            // IList, so it has to be a materialized list.
            var items = !e.Items.Contains(IndexIdsToDeleteKey) ? new List<DeleteItemModel>() : (IList<DeleteItemModel>)e.Items[IndexIdsToDeleteKey];
            if (items.Any())
            {
                _contentIndexer.Service.DeleteAsync(items);
            }
        }

        private void DeletingContent(object sender, DeleteContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContent)} fired for content {e.ContentLink}");
            IContent _content = e.Content;
            // The event may not carry the content, so it is loaded by its link before the deletion
            // happens.
            if (_content == null)
            {
                _content = _contentRepository.Service.Get<IContent>(e.ContentLink);
            }
            List<IContent> contents = new List<IContent>() { _content };
            if (e.DeletedDescendents.Any())
            {
                // Descendants are loaded in the deleted item's language when it is ILocale,
                // otherwise in the invariant culture.
                var culture = _content is ILocale content ? content.Language : System.Globalization.CultureInfo.InvariantCulture;
                IEnumerable<IContent> descendents = _contentRepository.Service.GetItems(e.DeletedDescendents, culture);
                contents.AddRange(descendents);
            }
            var itemsToDelete = GetItemsToDelete(contents).ToList();
            e.Items[IndexIdsToDeleteKey] = itemsToDelete;
        }

        private void DeletedContent(object sender, DeleteContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContent)} fired for content {e.ContentLink}");
            List<DeleteItemModel> items = e.Items.Contains(IndexIdsToDeleteKey) ? (List<DeleteItemModel>)e.Items[IndexIdsToDeleteKey] : new List<DeleteItemModel>();
            // Unlike DeleteContent, this call is made even when the list is empty.
            _contentIndexer.Service.DeleteAsync(items);
        }

        private void ContentSecuritySaved(object sender, ContentSecurityEventArg e)
        {
            logger.Info($"{nameof(ContentSecuritySaved)} fired for content {e.ContentLink}");
            // Reindexes the changed node and all its descendants, taking every stored version
            // whose status passes GetSupportedVersions and loading each one.
            List<IContent> contents = _contentLoader.Service()
                .GetDescendents(e.ContentLink)
                .Append(e.ContentLink)
                .SelectMany(c => _contentVersionRepository.Service.List(c))
                .Where(v => v != null && GetSupportedVersions().Contains(v.Status))
                .Select(v => _contentLoader.Service().Get<IContent>(v.ContentLink)).ToList();
            _contentIndexer.Service.IndexAsync(contents, true);
        }

        private void MovedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(MovedContent)} fired for content {e.ContentLink}");
            if (!(e is MoveContentEventArgs moveContentEventArgs))
            {
                return;
            }
            // The moved item's Saved time is read later and stamped onto every reindexed version.
            var content = (IChangeTrackable)e.Content;
            // This query is lazy and runs its version lookups only when one of the branches below
            // enumerates it.
            IEnumerable<ContentVersion> allItems = _contentLoader.Service().GetItems(moveContentEventArgs.Descendents, System.Globalization.CultureInfo.InvariantCulture).Append(moveContentEventArgs.Content)
                .SelectMany(c => _contentVersionRepository.Service.List(c.ContentLink))
                .Where(v => v != null && GetSupportedVersions().Contains(v.Status));
            // Moving into the waste basket is handled as a delete of every matching version of the
            // item and its descendants.
            if (moveContentEventArgs.TargetLink.ID == ContentReference.WasteBasket.ID)
            {
                IEnumerable<DeleteItemModel> itemsToDelete = GetItemsToDelete(allItems);
                _contentIndexer.Service.DeleteAsync(itemsToDelete);
            }
            else
            {
                // Each version is loaded and rewritten through UpdateSavedTime, so all of them are
                // indexed with the moved item's Saved time instead of their own.
                List<IContent> itemsToIndex = allItems.Select(v =>
                {
                    var _content = _contentLoader.Service().Get<IContent>(v.ContentLink);
                    return UpdateSavedTime(_content, content.Saved);
                }).ToList();
                _contentIndexer.Service.IndexAsync(itemsToIndex, true);
            }
        }

        private void PagesConverted(object sender, ConvertedPageEventArgs e)
        {
            logger.Info($"{nameof(PagesConverted)} fired for content {e.PageLink}");
            IEnumerable<IContent> items;
            // A recursive conversion reindexes the converted page and every descendant; otherwise
            // only the page itself is reindexed, both loaded in the invariant culture.
            if (e.Recursive)
            {
                items = _contentLoader.Service()
                        .GetItems(_contentLoader.Service().GetDescendents(e.PageLink).Append(e.PageLink), System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                items = _contentLoader.Service().GetItems(new PageReference[] { e.PageLink }, System.Globalization.CultureInfo.InvariantCulture);
            }

            _contentIndexer.Service.IndexAsync(items, true);
        }

        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<ContentVersion> contentVersions)
        {
            // Lazy: the repository Get that supplies each ContentGuid runs only when the sequence
            // is enumerated.
            return contentVersions.Select(v => new DeleteItemModel(_contentRepository.Service.Get<IContent>(v.ContentLink).ContentGuid, v.ContentLink.WorkID, v.LanguageBranch, v.Status));
        }

        /// <summary>
        /// Expands each content item into one delete entry per localizable language branch, with
        /// the branch's work ID and status.
        /// </summary>
        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<IContent> contentItems)
        {
            List<IContent> languageItems = new List<IContent>();
            List<IContent> nullItems = new List<IContent>();
            foreach (var content in contentItems)
            {
                var versions = _contentRepository.Service.GetLanguageBranches<IContent>(content.ContentLink).Where(x => x is ILocalizable).ToList();
                if (versions.Any())
                {
                    languageItems.AddRange(versions);
                }
                else
                {
                    // Content without localizable branches still produces one entry, with an empty
                    // language.
                    nullItems.Add(content);
                }
            }

            // Example: content with "en" and "sv" branches plus a non-localizable item gives three
            // entries, languages "en", "sv" and an empty string.
            var items = languageItems.GroupBy(x => x.LanguageBranch())
                .SelectMany(x => x.Select(c => new DeleteItemModel(c.ContentGuid, c.ContentLink.WorkID, x.Key, (c as IVersionable)?.Status ?? VersionStatus.Published))).ToList();

            if (nullItems.Count > 0)
            {
                items.AddRange(nullItems.Select(t => new DeleteItemModel(t.ContentGuid, t.ContentLink.WorkID, string.Empty, (t as IVersionable)?.Status ?? VersionStatus.Published)));
            }

            return items;
        }

        private void DeletedContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContentLanguage)} fired for content {e.ContentLink}");
            // Index entries are removed before the start-page check and the content type metadata
            // sync.
            DeleteContent(e);
            SyncContentType(e);
        }

        private IContent GetPreviouslyPublished(IContent content)
        {
            ContentVersion previousVersion = null;
            // Versions are ordered newest Saved first and the loop stops after one, so the most
            // recently saved PreviouslyPublished version is picked; none yields null.
            foreach (var item in _contentVersionRepository.Service.List(content.ContentLink).Where(x => x.Status == VersionStatus.PreviouslyPublished).OrderByDescending(x => x.Saved))
            {
                previousVersion = item;
                break;
            }

            if (previousVersion == null)
            {
                return null;
            }
            return _contentLoader.Service().Get<IContent>(previousVersion.ContentLink);
        }

        /// <summary>
        /// Indexes the new state of the content and, with draft sync on, removes the index entry
        /// for the status it is leaving.
        /// </summary>
        private void SyncContent(ContentEventArgs e, bool throughEventHub = true, bool syncVersionLanguage = false)
        {
            var saveEvent = e as SaveContentEventArgs;
            var content = e.Content;
            // Only transitions into Published or CheckedOut are indexed; content that the event
            // does not carry is skipped.
            if (content != null && _supportedVersionStatus.Contains(saveEvent.Transition.NextStatus))
            {
                if (saveEvent.Transition.NextStatus == VersionStatus.Published)
                {
                    //When publishing item, if configured to sync draft content, index previously published version.
                    if (_queryOption.Service.Value.AllowSyncDraftContent)
                    {
                        // When publishing with draft sync on, the previously published version is
                        // reindexed too, so its index entry reflects the version that replaced it.
                        IContent publishedContent = GetPreviouslyPublished(content);
                        if (publishedContent != null)
                        {
                            _contentIndexer.Service.IndexAsync(new List<IContent>() { publishedContent }, throughEventHub);
                        }
                    }
                }
                _contentIndexer.Service.IndexAsync(content, throughEventHub, syncVersionLanguage);
            }
            if (_queryOption.Service.Value.AllowSyncDraftContent)
            {
                // Example: CheckedOut to Published indexes the Published version and then deletes
                // the CheckedOut entry; Published to CheckedOut deletes nothing.
                if (_supportedVersionStatus.Contains(saveEvent.Transition.CurrentStatus) && saveEvent.Transition.CurrentStatus != saveEvent.Transition.NextStatus)
                {
                    // The Published entry is never removed here, because a published version stays
                    // live while a newer draft is edited.
                    if (saveEvent.Transition.CurrentStatus != VersionStatus.Published && content != null)
                    {
                        DeleteItemModel itemToDelete = new DeleteItemModel(content.ContentGuid, content.ContentLink.WorkID,
                            content.LanguageBranch(), saveEvent.Transition.CurrentStatus);
                        _contentIndexer.Service.DeleteAsync(itemToDelete);
                    }
                }
            }
        }

        private IEnumerable<ContentVersion> GetVersions(IEnumerable<IContent> contents, string languageBranch = null)
        {
            // The language branch is passed to the version repository as given; versions are kept
            // only when their status passes GetSupportedVersions.
            return contents.SelectMany(c => _contentVersionRepository.Service.List(c.ContentLink, languageBranch))
                .Where(v => v != null && GetSupportedVersions().Contains(v.Status)).ToList();
        }

        private VersionStatus[] GetSupportedVersions()
        {
            // With draft sync off, only published versions are considered anywhere this filter is
            // used.
            if (!_queryOption.Service.Value.AllowSyncDraftContent)
            {
                return new VersionStatus[] { VersionStatus.Published };
            }
            return _supportedVersionStatus;
        }

        private IContent UpdateSavedTime(IContent content, DateTime savedTime)
        {
            // Sets the time on a writable clone, leaving the instance returned by the loader
            // unchanged.
            var clone = (IChangeTrackable)((IReadOnly)content).CreateWritableClone();
            clone.Saved = savedTime;
            return (IContent)clone;
        }

        private void SyncContentType(ContentEventArgs e)
        {
            // Compares the link with every site's start page while ignoring work IDs, so any
            // version of a start page matches.
            if (_siteDefinitionRepository.Service.List().Select(x => x.StartPage).Any(startPageContentLink => e.ContentLink.CompareToIgnoreWorkID(startPageContentLink)))
            {
                // Runs the async sync on a pool thread and blocks on it, so the event returns only
                // after the sync has finished or logged its error.
                Task.Run(async () =>
                {
                    await SyncContentTypeMetadataAsync();
                }).GetAwaiter().GetResult();
            }
        }
    }
}
