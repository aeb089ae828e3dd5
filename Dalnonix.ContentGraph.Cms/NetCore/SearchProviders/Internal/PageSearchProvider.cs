/*
 * Adds page search to the editing interface's search framework. The [SearchProvider] class passes
 * every dependency to ContentSearchProviderBase, typed over PageData and PageType. It supplies
 * only page-specific values: the localized category name, the content type label, the search area,
 * the tooltip resource keys and the icon class. The search logic is not in this class; the base
 * class receives the graph client and query options and uses these overrides when it builds
 * results. The shorter constructor forwards to the full one.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders.Internal
{
    [SearchProvider]
    public class PageSearchProvider : ContentSearchProviderBase<PageData, PageType>
    {
        /// <summary>
        /// Keeps the nine-argument signature usable. The two extra services are pulled from the
        /// global ServiceLocator at construction, so the container must already be able to resolve
        /// them.
        /// </summary>
        [Obsolete(
            "Use the constructor overload that accepts IContentProviderManager and IContentAccessEvaluator. Retained for binary compatibility.")]
        public PageSearchProvider(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<PageType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry,
            EditUrlResolver editUrlResolver, IContentRepository contentRepository, IHttpContextAccessor contextAccessor,
            IClient client, IOptions<QueryOptions> queryOptions) : this(localizationService, siteDefinitionResolver,
            contentTypeRepository, uiDescriptorRegistry, editUrlResolver, contentRepository, contextAccessor, client,
            queryOptions,
            ServiceLocator.Current.GetInstance<IContentProviderManager>(),
            ServiceLocator.Current.GetInstance<IContentAccessEvaluator>())
        {
        }

        public PageSearchProvider(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<PageType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry,
            EditUrlResolver editUrlResolver, IContentRepository contentRepository, IHttpContextAccessor contextAccessor,
            IClient client, IOptions<QueryOptions> queryOptions, IContentProviderManager contentProviderManager,
            IContentAccessEvaluator contentAccessEvaluator)
            : base(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry,
                editUrlResolver, contentRepository, contextAccessor, client, queryOptions, contentProviderManager,
                contentAccessEvaluator)
        {
        }

        /// <summary>
        /// Looked up from the localization service on every read, so the category shown follows the
        /// current UI language.
        /// </summary>
        public override string Category => LocalizationService.GetString("/dalnonix/contentgraph/search/pages/category");

        protected override string ContentType => "Page";

        public override string Area => "CMS/pages-graph";

        protected override string ToolTipResourceKeyBase => "/shell/cms/search/pages/tooltip";

        protected override string ToolTipContentTypeNameResourceKey => "pagetype";

        protected override string IconCssClass => "epi-resourceIcon epi-resourceIcon-page";
    }
}
