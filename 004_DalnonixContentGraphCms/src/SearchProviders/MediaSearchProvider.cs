/*
 * Sets up the shared graph-backed edit-mode search for media files. The base class runs the query,
 * reloads each hit and builds the results. This class picks MediaData and the general ContentType
 * repository and returns the media values from ContentSearchProviderConstants. Every constructor
 * dependency is passed straight to the base. Category is localized on each read through the base's
 * LocalizationService, while the other values are returned as stored.
 */
using EPiServer;
using EPiServer.Cms.Shell.Search;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.SearchProviders
{
    /// <summary>
    /// Registered as a shell search provider; the base keeps only hits that load as MediaData, and
    /// the type name comes from the general ContentType repository.
    /// </summary>
    [SearchProvider]
    public class MediaSearchProvider : ContentSearchProviderBase<MediaData, ContentType>
    {
        public MediaSearchProvider(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<ContentType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, QueryOptions options, IContentRepository contentRepository, ISiteDefinitionRepository siteDefinitionRepository, IContentLoader contentLoader)
            : base(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, options, contentRepository, siteDefinitionRepository, contentLoader)
        {
        }

        public override string Category => 
            LocalizationService.GetString(ContentSearchProviderConstants.MediaCategory);

        protected override string ContentType => 
            ContentSearchProviderConstants.MediaContentType;

        public override string Area => 
            ContentSearchProviderConstants.MediaArea;

        /// <summary>
        /// Both tooltip keys are empty, so media results carry no tooltip rows at all.
        /// </summary>
        protected override string ToolTipResourceKeyBase => 
            ContentSearchProviderConstants.MediaToolTipResourceKeyBase;

        protected override string ToolTipContentTypeNameResourceKey => 
            ContentSearchProviderConstants.MediaToolTipContentTypeNameResourceKey;

        protected override string IconCssClass =>
            ContentSearchProviderConstants.MediaIconCssClass;
    }
}
