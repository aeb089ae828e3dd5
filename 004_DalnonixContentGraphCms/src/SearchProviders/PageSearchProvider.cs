/*
 * Sets up the shared graph-backed edit-mode search for pages. The base class queries the graph,
 * reloads each hit and builds the results. This class chooses PageData and PageType and supplies
 * the page values from ContentSearchProviderConstants. Every constructor dependency is passed
 * straight through to the base. Category is localized on each read through the base's
 * LocalizationService, while area, icon and tooltip keys are returned as stored.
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
    /// Registered as a shell search provider; only hits that reload as PageData survive, so blocks
    /// and media found by the same query are left to their own providers.
    /// </summary>
    [SearchProvider]
    public class PageSearchProvider : ContentSearchProviderBase<PageData, PageType>
    {
        public PageSearchProvider(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<PageType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, QueryOptions options, IContentRepository contentRepository, ISiteDefinitionRepository siteDefinitionRepository, IContentLoader contentLoader)
            : base(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, options, contentRepository, siteDefinitionRepository, contentLoader)
        {
        }

        public override string Category => 
            LocalizationService.GetString(ContentSearchProviderConstants.PageCategory);

        protected override string ContentType => 
            ContentSearchProviderConstants.PageContentType;

        public override string Area => 
            ContentSearchProviderConstants.PageArea;

        /// <summary>
        /// With this base key, page results get id and page type tooltip rows, plus changed and
        /// created rows for change-trackable pages.
        /// </summary>
        protected override string ToolTipResourceKeyBase => 
            ContentSearchProviderConstants.PageToolTipResourceKeyBase;

        protected override string ToolTipContentTypeNameResourceKey => 
            ContentSearchProviderConstants.PageToolTipContentTypeNameResourceKey;

        protected override string IconCssClass => 
            ContentSearchProviderConstants.PageIconCssClass;
    }
}
