/*
 * Keeps an external search index and its content-type metadata in step with CMS changes by
 * subscribing to content, security, move, page-type-conversion and content-type events. Publish,
 * security, move and conversion events gather the affected content and pass it to IContentIndexer
 * for indexing. Delete events are handled in pairs. The Deleting handler builds DeleteItemModel
 * entries while the content still exists and stores them in the event's Items under a shared key.
 * The matching Deleted handler reads those entries back and sends the deletion. Content-type,
 * property-definition and start-page language changes resend the serialized content-type metadata
 * through the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.ObjectEditing;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Dalnonix.Query.Synchronizer.Configuration;
using Dalnonix.Query.Synchronizer.Models;

namespace Dalnonix.Query.Synchronizer.Core
{
    [InitializableModule]
    [ModuleDependency(typeof(FrameworkInitialization))]
    public class EventIndexingInitialization : IConfigurableModule, IInitializableModule
    {
        /// <summary>
        /// Injected&lt;T&gt; resolves each dependency from the service locator when .Service is
        /// read, so the module needs no constructor injection.
        /// </summary>
        private readonly Injected<EventIndexingOptions> _eventIndexingOptions;
        private readonly Injected<IContentEvents> _contentEvents;
        private readonly Injected<IContentSecurityRepository> _contentSecurityRepository;
        private readonly Injected<IContentRepository> _contentRepository;
        /// <summary>
        /// Held as a ServiceAccessor so each handler asks for a loader at the time of the call
        /// instead of keeping one instance.
        /// </summary>
        private readonly Injected<ServiceAccessor<IContentLoader>> _contentLoader;
        private readonly Injected<IContentIndexer> _contentIndexer;
        private readonly Injected<Base.IClient> _client;
        private readonly Injected<ContentTypeSerializer> _contentTypeSerializer;
        private readonly Injected<LoggingSender> _loggingSender;
        private readonly Injected<ISiteDefinitionRepository> _siteDefinitionRepository;
        /// <summary>
        /// Set only at the end of RegisterEventHandlersForIndexing, so Uninitialize detaches
        /// handlers only when Enable caused them to be attached.
        /// </summary>
        private bool _eventsRegistered;

        /// <summary>
        /// Key in the event's Items dictionary that carries delete entries from a Deleting handler
        /// to the matching Deleted handler of the same operation.
        /// </summary>
        private const string IndexIdsToDeleteKey = "indexIdsToDelete";

        protected static readonly ILog logger = LogManager.GetLogger(typeof(EventIndexingInitialization));

        public void Initialize(InitializationEngine context)
        {
            // Other host types get neither the event handlers nor the start-up metadata sync.
            if (context.HostType != HostType.WebApplication && context.HostType != HostType.TestFramework)
            {
                return;
            }

            if (_eventIndexingOptions.Service.Enable)
            {
                RegisterEventHandlersForIndexing();
            }

            // Deferred to InitComplete so the optional metadata sync runs only after all
            // initialization modules have run.
            context.InitComplete += (obj, e) =>
            {
                if (_eventIndexingOptions.Service.SyncContentTypesOnInit)
                {
                    SynchContentTypeMetadata();
                }
            };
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
            _contentEvents.Service.PublishedContent += PublishedContent;
            _contentEvents.Service.DeletingContentLanguage += DeletingContentLanguage;
            _contentEvents.Service.DeletedContentLanguage += DeletedContentLanguage;
            _contentEvents.Service.DeletingContent += DeletingContent;
            _contentEvents.Service.DeletedContent += DeletedContent;
            _contentSecurityRepository.Service.ContentSecuritySaved += ContentSecuritySaved;
            _contentEvents.Service.MovedContent += MovedContent;
            PageTypeConverter.PagesConverted += PagesConverted;

            // These events are static, so they are subscribed on the repository types rather than
            // on an injected service.
            ContentTypeRepository.ContentTypeSaved += ContentTypeRepository_ContentTypeSaved;
            ContentTypeRepository.ContentTypeDeleted += ContentTypeRepository_ContentTypeDeleted;
            PropertyDefinitionRepository.PropertyDefinitionSaved += PropertyDefinitionRepository_PropertyDefinitionSaved;

            // These two language handlers are removed in UnRegisterEventHandlersForIndexing.
            _contentEvents.Service.CreatedContentLanguage += ContentLanguageCreatedOrDeleted;
            _contentEvents.Service.DeletedContentLanguage += ContentLanguageCreatedOrDeleted;

            _eventsRegistered = true;
        }

        // send content types for sites with multi languages
        private void ContentLanguageCreatedOrDeleted(object sender, ContentEventArgs e)
        {
            // The metadata is resent only when the language change hits a site's start page.
            // CompareToIgnoreWorkID matches any version of that page.
            bool found = false;

            foreach (var startPageId in _siteDefinitionRepository.Service.List().Select(x => x.StartPage))
            {
                if (e.ContentLink.CompareToIgnoreWorkID(startPageId))
                {
                    found = true;
                }
            }

            if (found) SynchContentTypeMetadata();
        }

        private void PropertyDefinitionRepository_PropertyDefinitionSaved(object sender, EventArgs e)
        {
            SynchContentTypeMetadata();
        }

        private void ContentTypeRepository_ContentTypeDeleted(object sender, EPiServer.DataAbstraction.ContentTypeEventArgs e)
        {
            SynchContentTypeMetadata();
        }

        private void ContentTypeRepository_ContentTypeSaved(object sender, EPiServer.DataAbstraction.ContentTypeEventArgs e)
        {
            SynchContentTypeMetadata();
        }

        private void UnRegisterEventHandlersForIndexing()
        {
            _contentEvents.Service.PublishedContent -= PublishedContent;
            _contentEvents.Service.DeletingContentLanguage -= DeletingContentLanguage;
            _contentEvents.Service.DeletedContentLanguage -= DeletedContentLanguage;
            _contentEvents.Service.DeletingContent -= DeletingContent;
            _contentEvents.Service.DeletedContent -= DeletedContent;
            _contentSecurityRepository.Service.ContentSecuritySaved -= ContentSecuritySaved;
            _contentEvents.Service.MovedContent -= MovedContent;
            PageTypeConverter.PagesConverted -= PagesConverted;

            ContentTypeRepository.ContentTypeSaved -= ContentTypeRepository_ContentTypeSaved;
            ContentTypeRepository.ContentTypeDeleted -= ContentTypeRepository_ContentTypeDeleted;
            PropertyDefinitionRepository.PropertyDefinitionSaved -= PropertyDefinitionRepository_PropertyDefinitionSaved;

            _contentEvents.Service.CreatedContentLanguage -= ContentLanguageCreatedOrDeleted;
            _contentEvents.Service.DeletedContentLanguage -= ContentLanguageCreatedOrDeleted;
        }

        /// <summary>
        /// Builds JSON for all content types and hands it to the client. A null result sends
        /// nothing. Exceptions thrown while building or starting the send are reported through
        /// LoggingSender and do not reach the CMS operation that raised the event.
        /// </summary>
        private void SynchContentTypeMetadata()
        {
            try
            {
                var contentTypes = _contentTypeSerializer.Service.CreateJsonForContentTypes();

                if (contentTypes != null)
                {
                    _client.Service.SendContentTypeAsync(contentTypes);
                }
            }
            catch (Exception e)
            {
                _loggingSender.Service.Send(Base.LoggingType.Error, "Exception: " + e.Message, e.StackTrace);
            }
        }

        private void PublishedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(PublishedContent)} fired for content {e.ContentLink}");

            var content = e.Content;
            // Only the content carried by the event is indexed; its descendants are not reloaded
            // here.
            _contentIndexer.Service.IndexAsync(content);
        }

        private void DeletingContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContentLanguage)} fired for content {e.ContentLink}");

            // Only language-specific arguments carry the language name the delete entry needs.
            // Other arguments leave Items unset, so DeletedContentLanguage then sends an empty
            // list.
            if (e is not ContentLanguageEventArgs contentLang)
                return;

            // Add an item separately for each version we support
            foreach (var statusVersion in _supportedVersionStatus)
            {
                // The entry names the content by GUID and the deleted language, e.g. (guid, "sv",
                // Published). It is recorded here, before the deletion, and read back by
                // DeletedContentLanguage.
                e.Items[IndexIdsToDeleteKey] = new List<DeleteItemModel>
                {
                    new DeleteItemModel(e.Content.ContentGuid, contentLang.Language.Name, statusVersion)
                };
            }
        }

        private void DeletedContentLanguage(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContentLanguage)} fired for content {e.ContentLink}");

            // A missing key yields an empty list, so DeleteAsync is still called but has nothing
            // to remove.
            var itemsToDelete = !e.Items.Contains(IndexIdsToDeleteKey)
                ? new List<DeleteItemModel>()
                : (IList<DeleteItemModel>)e.Items[IndexIdsToDeleteKey];

            _contentIndexer.Service.DeleteAsync(itemsToDelete);
        }

        private void DeletingContent(object sender, DeleteContentEventArgs e)
        {
            logger.Info($"{nameof(DeletingContent)} fired for content {e.ContentLink}");

            var item = e.Content;
            // Falls back to loading the content by its link when the event does not carry it.
            if (item == null)
            {
                item = _contentRepository.Service.Get<IContent>(e.ContentLink);
            }

            var itemsToDelete = new List<IContent> { item };
            if (e.DeletedDescendents.Any())
            {
                // Descendants are loaded in the deleted item's language when it has one, otherwise
                // in the invariant culture.
                var culture = item is ILocale locale ? locale.Language : CultureInfo.InvariantCulture;
                var deletedDescendents = _contentRepository.Service.GetItems(e.DeletedDescendents, culture);
                itemsToDelete.AddRange(deletedDescendents);
            }

            // ToList makes the stored value a List<DeleteItemModel>, the exact type DeletedContent
            // casts it back to.
            var itemIdsToDelete = GetItemsToDelete(itemsToDelete).ToList();
            e.Items[IndexIdsToDeleteKey] = itemIdsToDelete;
        }

        private void DeletedContent(object sender, DeleteContentEventArgs e)
        {
            logger.Info($"{nameof(DeletedContent)} fired for content {e.ContentLink}");

            // Reads the entries DeletingContent stored for this same operation; without them an
            // empty list is sent.
            var itemBases = e.Items.Contains(IndexIdsToDeleteKey)
                ? (List<DeleteItemModel>)e.Items[IndexIdsToDeleteKey]
                : new();

            _contentIndexer.Service.DeleteAsync(itemBases);
        }

        private void ContentSecuritySaved(object sender, ContentSecurityEventArg e)
        {
            logger.Info($"{nameof(ContentSecuritySaved)} fired for content {e.ContentLink}");

            // Access rights apply down the tree, so the changed item and all its descendants are
            // loaded in the invariant culture and re-indexed.
            var allContent = _contentLoader.Service().GetItems(
                _contentLoader.Service().GetDescendents(e.ContentLink).Append(e.ContentLink),
                CultureInfo.InvariantCulture);

            _contentIndexer.Service.IndexAsync(allContent);
        }

        private void MovedContent(object sender, ContentEventArgs e)
        {
            logger.Info($"{nameof(MovedContent)} fired for content {e.ContentLink}");

            // Other argument types are ignored, since the descendant list comes only from
            // MoveContentEventArgs.
            if (e is MoveContentEventArgs moveEvent)
            {
                var contentLoader = _contentLoader.Service();
                var allContentItems = contentLoader.GetItems(moveEvent.Descendents, CultureInfo.InvariantCulture)
                    .Append(moveEvent.Content);

                // A move into the waste basket is treated as deleting the item and all its
                // descendants; any other target re-indexes them. Only IDs are compared, so the
                // version part of the links does not matter.
                if (moveEvent.TargetLink.ID == ContentReference.WasteBasket.ID)
                {
                    var itemsToDelete = GetItemsToDelete(allContentItems);

                    _contentIndexer.Service.DeleteAsync(itemsToDelete);
                    return;
                }

                _contentIndexer.Service.IndexAsync(allContentItems);
            }
        }

        private void PagesConverted(object sender, ConvertedPageEventArgs e)
        {
            logger.Info($"{nameof(PagesConverted)} fired for content {e.PageLink}");

            var contentLoader = _contentLoader.Service();
            // A recursive conversion re-indexes the page and all its descendants; otherwise only
            // the converted page is re-indexed.
            var allContent = e.Recursive ?
                contentLoader.GetItems(
                    contentLoader.GetDescendents(e.PageLink).Append(e.PageLink),
                    CultureInfo.InvariantCulture) :
                contentLoader.GetItems(
                    new[] { e.PageLink },
                    CultureInfo.InvariantCulture);

            _contentIndexer.Service.IndexAsync(allContent);
        }

        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<IContent> contentItems)
        {
            var localizables = new List<IContent>();
            var nonLocalizables = new List<IContent>();

            foreach (var item in contentItems)
            {
                //check if there are any locales inside the contentRepository, if so -> add them to the list of contents to delete
                var full = _contentRepository.Service.GetLanguageBranches<IContent>(item.ContentLink).Where(x => x is ILocalizable).ToList();
                // Items with ILocalizable branches get one entry per branch. Other items get a
                // single entry with an empty language.
                if (full.Any())
                {
                    localizables.AddRange(full);
                }
                else
                {
                    nonLocalizables.Add(item);
                }
            }

            // Groups branches by language code. For example, a page with en and sv branches plus
            // an item without localizable branches gives (guidA, "en"), (guidA, "sv") and (guidB,
            // ""), each with status Published.
            var itemsByLocalizables = localizables.GroupBy(x => x.LanguageBranch())
                .Select(x => new { Language = x.Key, Guids = x.Select(c => c.ContentGuid) });

            var itensToDelete = new List<DeleteItemModel>();
            // Add all languages for each item to delete
            foreach (var statusVersion in _supportedVersionStatus)
            {
                itensToDelete = itemsByLocalizables.SelectMany(t => t.Guids.Select(guid => new DeleteItemModel(guid, t.Language, statusVersion))).ToList();

                if (nonLocalizables.Count > 0)
                {
                    itensToDelete.AddRange(nonLocalizables.Select(t => new DeleteItemModel(t.ContentGuid, string.Empty, statusVersion)));
                }
            }
            return itensToDelete;
        }
        /// <summary>
        /// Version statuses for which delete entries are built; only Published is listed.
        /// </summary>
        private static VersionStatus[] _supportedVersionStatus = new[] { VersionStatus.Published };
    }
}
