/*
 * Keeps the external query index in step with CMS events and pushes content-type metadata to the
 * query client. Initialize acts only in web-application or legacy-mirroring hosts. It subscribes
 * the handlers only when the options enable indexing, and it syncs metadata after initialization
 * when configured. Most handlers hand their work to Task.Run and discard the indexer's tasks, so
 * the CMS operation never waits on the query service. Deletes take two steps: a "Deleting" handler
 * builds delete items while the content can still be read and stores them in the event args' Items
 * under a shared key. The matching "Deleted" handler reads that list back and sends it, using an
 * empty list when the key is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Mvc;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Synchronizer.Configuration;
using Dalnonix.Query.Synchronizer.Models;

namespace Dalnonix.Query.Synchronizer.Core
{
    /// <summary>
    /// Runs after FrameworkInitialization. As a configurable module it also registers the
    /// QueryOptions transform while the container is built.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(FrameworkInitialization))]
    public class EventIndexingInitialization : IConfigurableModule, IInitializableModule
    {
        protected static readonly ILog logger = LogManager.GetLogger(typeof(EventIndexingInitialization));

        /// <summary>
        /// Injected&lt;T&gt; resolves each service from the service locator when .Service is read,
        /// so these fields work in a module the initialization engine creates without constructor
        /// injection.
        /// </summary>
        private readonly Injected<EventIndexingOptions> _eventIndexingOptions;
        private readonly Injected<IContentEvents> _contentEvents;
        private readonly Injected<IContentSecurityRepository> _contentSecurityRepository;
        private readonly Injected<EPiServer.IContentRepository> _contentRepository;
        private readonly Injected<EPiServer.IContentLoader> _contentLoader;
        private readonly Injected<IContentIndexer> _contentIndexer;
        private readonly Injected<IClient> _client;
        private readonly Injected<ContentTypeSerializer> _contentTypeSerializer;
        private readonly Injected<LoggingSender> _loggingSender;
        private readonly Injected<ISiteDefinitionRepository> _siteDefinitionRepository;
        /// <summary>
        /// The version statuses that delete items are produced for. Published is the only entry, so
        /// each content/language pair yields one delete item.
        /// </summary>
        private static VersionStatus[] _supportedVersionStatus = { VersionStatus.Published };

        /// <summary>
        /// Set only at the end of registration, so Uninitialize detaches handlers only when they
        /// were attached.
        /// </summary>
        private bool _eventsRegistered = false;
        /// <summary>
        /// Key under which the Deleting handlers leave delete items in the event args' Items for
        /// the Deleted handlers that follow.
        /// </summary>
        private const string IndexIdsToDeleteKey = "indexIdsToDelete";

        public void Initialize(InitializationEngine context)
        {
            // Other host types, such as background or non-web processes, get no event hooks,
            // routes or metadata sync.
            if (context.HostType != HostType.WebApplication && context.HostType != HostType.LegacyMirroringAppDomain)
            {
                return;
            }
            if (_eventIndexingOptions.Service.Enable)
            {
                RegisterEventHandlersForIndexing();
            }

            // Adds the MVC attribute routes once the CMS has registered its routes.
            EPiServer.Global.RoutesRegistered += (sender, e) => e.Routes.MapMvcAttributeRoutes();
            // The metadata sync waits for InitComplete, so it runs only after every initialization
            // module has finished.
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
            // Applies QueryOptionsTransform.Transform whenever QueryOptions is resolved from the
            // container.
            context.Services.Configure<QueryOptions>(QueryOptionsTransform.Transform);
        }

        private void RegisterEventHandlersForIndexing()
        {
            // subscribe to events
            _contentEvents.Service.PublishedContent += PublishedContent;
            _contentEvents.Service.DeletingContentLanguage += DeletingContentLanguage;
            _contentEvents.Service.DeletedContentLanguage += DeletedContentLanguage;
            _contentEvents.Service.DeletingContent += DeletingContent;
            _contentEvents.Service.DeletedContent += DeletedContent;
            _contentSecurityRepository.Service.ContentSecuritySaved += ContentSecuritySaved;
            _contentEvents.Service.MovedContent += MovedContent;
            PageTypeConverter.PagesConverted += PagesConverted;
            ContentTypeRepository.ContentTypeSaved += ContentTypeRepository_ContentTypeSaved;
            ContentTypeRepository.ContentTypeDeleted += ContentTypeRepository_ContentTypeDeleted;
            PropertyDefinitionRepository.PropertyDefinitionDeleted += PropertyDefinitionRepository_PropertyDefinitionDeleted;
            // Creating or deleting a language version also passes through the start-page check.
            // DeletedContentLanguage therefore has two handlers: the index delete and the possible
            // metadata resync.
            _contentEvents.Service.CreatedContentLanguage += ContentLanguageCreatedOrDeleted;
            _contentEvents.Service.DeletedContentLanguage += ContentLanguageCreatedOrDeleted;
            _eventsRegistered = true;
        }

        /// <summary>
        /// Resyncs metadata only when the changed content is a site start page.
        /// CompareToIgnoreWorkID matches any version of it, so an event for link 5_120 matches
        /// start page 5.
        /// </summary>
        private void ContentLanguageCreatedOrDeleted(object sender, ContentEventArgs e)
        {
            var containsStartPage = false;
            foreach (var startPage in _siteDefinitionRepository.Service.List().Select(x => x.StartPage))
            {
                if (e.ContentLink.CompareToIgnoreWorkID(startPage))
                {
                    containsStartPage = true;
                }
            }
            if (containsStartPage) // Need to resync content type metadata after user adds / removes site languages to Dalnonix client
            {
                SynchContentTypeMetadata();
            }
        }

        /// <summary>
        /// Deleting, saving or changing a content type or property definition each triggers a full
        /// resend of all content-type metadata.
        /// </summary>
        private void PropertyDefinitionRepository_PropertyDefinitionDeleted(object sender, EventArgs e)
        {
            SynchContentTypeMetadata();
        }

        private void ContentTypeRepository_ContentTypeDeleted(object sender, ContentTypeEventArgs e)
        {
            SynchContentTypeMetadata();
        }

        private void ContentTypeRepository_ContentTypeSaved(object sender, ContentTypeEventArgs e)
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
            PropertyDefinitionRepository.PropertyDefinitionDeleted -= PropertyDefinitionRepository_PropertyDefinitionDeleted;
            _contentEvents.Service.CreatedContentLanguage -= ContentLanguageCreatedOrDeleted;
            _contentEvents.Service.DeletedContentLanguage -= ContentLanguageCreatedOrDeleted;
        }

        /// <summary>
        /// Serializes every content type to JSON on a background task and hands it to the client.
        /// Exceptions from serializing or from starting the send are reported through
        /// LoggingSender, which drops them unless AllowSendingLog is on. The send task itself is
        /// not awaited, so anything it throws after it starts is outside this catch.
        /// </summary>
        private void SynchContentTypeMetadata()
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var contentTypeJsonString = _contentTypeSerializer.Service.CreateJsonForContentTypes();
                    _ = _client.Service.SendContentTypeAsync(contentTypeJsonString);
                }
                catch (Exception ex)
                {
                    _loggingSender.Service.Send(LoggingType.Error, $"Exception: {ex.Message}", ex.StackTrace, LoggingLevel.Error);
                }
            });
        }

        /// <summary>
        /// Indexes only the single published item; descendants are not reindexed here.
        /// </summary>
        private void PublishedContent(object sender, ContentEventArgs e)
        {
            _ = Task.Run(() =>
            {
                logger.Info($"{nameof(PublishedContent)} fired for content {e.ContentLink}");

                var content = e.Content;
                _ = _contentIndexer.Service.IndexAsync(content);
            });
        }

        /// <summary>
        /// Only ContentLanguageEventArgs carry the language being removed, so other args are
        /// ignored. The stored list holds one item per supported status: the content GUID, the
        /// removed language name (e.g. "sv") and Published.
        /// </summary>
        private void DeletingContentLanguage(object sender, ContentEventArgs e)
        {
            Task.Run(() =>
            {
                logger.Info($"{nameof(DeletingContentLanguage)} fired for content {e.ContentLink}");

                if (!(e is ContentLanguageEventArgs contentLanguageEventArgs))
                {
                    return;
                }

                foreach (var item in _supportedVersionStatus)
                {
                    e.Items[IndexIdsToDeleteKey] = new List<DeleteItemModel>() { new DeleteItemModel(e.Content.ContentGuid, contentLanguageEventArgs.Language.Name, item) };
                }
            }).Wait();
        }

        private void DeletedContentLanguage(object sender, ContentEventArgs e)
        {
            _ = Task.Run(() =>
            {
                logger.Info($"{nameof(DeletedContentLanguage)} fired for content {e.ContentLink}");

                // If the Deleting step stored nothing, an empty list is sent to DeleteAsync.
                IList<DeleteItemModel> itemsToDelete = !e.Items.Contains(IndexIdsToDeleteKey) ? new List<DeleteItemModel>() : (IList<DeleteItemModel>)e.Items[IndexIdsToDeleteKey];
                _ = _contentIndexer.Service.DeleteAsync(itemsToDelete);
            });
        }

        /// <summary>
        /// Collects the deleted item and, when there are any, its deleted descendants.
        /// GetItemsToDelete then expands them into per-language delete items, which are stored for
        /// DeletedContent.
        /// </summary>
        private void DeletingContent(object sender, DeleteContentEventArgs e)
        {
            Task.Run(() =>
             {
                 logger.Info($"{nameof(DeletingContent)} fired for content {e.ContentLink}");

                 var content = e.Content;
                 // The args may carry no content object, so it is loaded from the repository by
                 // its link.
                 if (content == null)
                 {
                     content = _contentRepository.Service.Get<IContent>(e.ContentLink);
                 }

                 var contents = new List<IContent>() { content };
                 if (e.DeletedDescendents.Any())
                 {
                     // Descendants are loaded in the root item's language when it is ILocale;
                     // otherwise they are loaded in the invariant culture.
                     var contentCulture = content is ILocale contentLocale ? contentLocale.Language : CultureInfo.InvariantCulture;
                     var descendents = _contentRepository.Service.GetItems(e.DeletedDescendents, contentCulture);
                     contents.AddRange(descendents);
                 }
                 // add to eventargs.items to use in the DeletedContent function - there is no access to the content when that function is called
                 e.Items[IndexIdsToDeleteKey] = GetItemsToDelete(contents).ToList();
             }).Wait();
        }

        private void DeletedContent(object sender, DeleteContentEventArgs e)
        {
            _ = Task.Run(() =>
             {
                 logger.Info($"{nameof(DeletedContent)} fired for content {e.ContentLink}");

                 // Reads the list built in DeletingContent. It is cast to List<DeleteItemModel>,
                 // the type DeletingContent stores.
                 var itemsToDelete = e.Items.Contains(IndexIdsToDeleteKey) ? (List<DeleteItemModel>)e.Items[IndexIdsToDeleteKey] : new List<DeleteItemModel>();
                 _ = _contentIndexer.Service.DeleteAsync(itemsToDelete);
             });
        }

        /// <summary>
        /// A security change reindexes the item and every descendant, all loaded in the invariant
        /// culture.
        /// </summary>
        private void ContentSecuritySaved(object sender, ContentSecurityEventArg e)
        {
            _ = Task.Run(() =>
             {
                 logger.Info($"{nameof(ContentSecuritySaved)} fired for content {e.ContentLink}");

                 var contents = _contentLoader.Service.GetItems(_contentLoader.Service.GetDescendents(e.ContentLink).Append(e.ContentLink), CultureInfo.InvariantCulture);
                 _ = _contentIndexer.Service.IndexAsync(contents);
             });
        }

        /// <summary>
        /// Non-move args are ignored. The moved item and its descendants are removed from the index
        /// when the target is the wastebasket, and reindexed at their new place otherwise.
        /// </summary>
        private void MovedContent(object sender, ContentEventArgs e)
        {
            _ = Task.Run(() =>
             {
                 logger.Info($"{nameof(MovedContent)} fired for content {e.ContentLink}");

                 if (!(e is MoveContentEventArgs moveContentEventArgs))
                 {
                     return;
                 }

                 var descendents = _contentLoader.Service.GetItems(moveContentEventArgs.Descendents, CultureInfo.InvariantCulture);
                 var contents = descendents.Append(moveContentEventArgs.Content);
                 // Only the IDs are compared, so the target's work ID and provider do not affect
                 // the wastebasket check.
                 if (moveContentEventArgs.TargetLink.ID == ContentReference.WasteBasket.ID)
                 {
                     var itemsToDelete = GetItemsToDelete(contents);
                     _ = _contentIndexer.Service.DeleteAsync(itemsToDelete);
                 }
                 else
                 {
                     _ = _contentIndexer.Service.IndexAsync(contents);
                 }
             });
        }

        /// <summary>
        /// A non-recursive conversion reindexes just the converted page; a recursive one adds all
        /// its descendants.
        /// </summary>
        private void PagesConverted(object sender, ConvertedPageEventArgs e)
        {
            _ = Task.Run(() =>
             {
                 logger.Info($"{nameof(PagesConverted)} fired for content {e.PageLink}");

                 IEnumerable<IContent> contentItems;
                 if (e.Recursive)
                 {
                     contentItems = _contentLoader.Service.GetItems(_contentLoader.Service.GetDescendents(e.PageLink).Append(e.PageLink), CultureInfo.InvariantCulture);
                 }
                 else
                 {
                     contentItems = _contentLoader.Service.GetItems(new[] { (ContentReference)e.PageLink }, CultureInfo.InvariantCulture);
                 }

                 _ = _contentIndexer.Service.IndexAsync(contentItems);
             });
        }

        /// <summary>
        /// Turns content into delete items keyed by GUID, language and status. An item with
        /// localizable language branches contributes one entry per branch. An item without them,
        /// such as a non-localized block, gets one entry with an empty language. Example: page A
        /// with "en" and "sv" branches plus block B gives (A,"en"), (A,"sv") and (B,"").
        /// </summary>
        private IEnumerable<DeleteItemModel> GetItemsToDelete(IEnumerable<IContent> contentItems)
        {
            List<IContent> allLanguageBranchItems = new List<IContent>();
            List<IContent> allMasterContentItems = new List<IContent>();
            foreach (var content in contentItems)
            {
                var languageBranchGroups = _contentRepository.Service.GetLanguageBranches<IContent>(content.ContentLink).Where(x => x is ILocalizable).ToList();
                if (languageBranchGroups.Any())
                {
                    allLanguageBranchItems.AddRange(languageBranchGroups);
                }
                else
                {
                    allMasterContentItems.Add(content);
                }
            }
            // Branches are grouped by their language branch, so every GUID in one language shares
            // a single language value.
            var languagesContentGrouping = allLanguageBranchItems.GroupBy(x => x.LanguageBranch()).Select(x => new { Language = x.Key, Guids = x.Select(c => c.ContentGuid) });
            var deleteItemModels = new List<DeleteItemModel>();
            foreach (var statusVersion in _supportedVersionStatus)
            {
                // language content items
                deleteItemModels = languagesContentGrouping.SelectMany(t => t.Guids.Select(guid => new DeleteItemModel(
                                                                                                    guid,
                                                                                                    t.Language,
                                                                                                    statusVersion))).ToList();
                // master content items
                if (allMasterContentItems.Count > 0)
                {
                    deleteItemModels.AddRange(allMasterContentItems.Select(t => new DeleteItemModel(
                                                                                            t.ContentGuid,
                                                                                            string.Empty,
                                                                                            statusVersion)
                                                                                            ));
                }
            }
            return deleteItemModels;
        }
    }
}
