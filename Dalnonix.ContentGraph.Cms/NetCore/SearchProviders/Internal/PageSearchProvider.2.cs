/*
 * Page flavour of the Content Graph search. With PageData and PageType as type arguments, only
 * hits that load as pages stay, and it supplies the pages area, page category, icon and tooltip
 * resource keys. Searching and result building are inherited from ContentSearchProviderBase.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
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
    /// <summary>
    /// Discovered by the shell search through the SearchProvider attribute, with constructor
    /// arguments supplied by the container.
    /// </summary>
    [SearchProvider]
    public class PageSearchProvider : ContentSearchProviderBase<PageData, PageType>
    {
        public PageSearchProvider(
            LocalizationService localizationService,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<PageType> contentTypeRepository,
            UIDescriptorRegistry uiDescriptorRegistry,
            EditUrlResolver editUrlResolver,
            IOptions<QueryOptions> options,
            IContentRepository contentRepository,
            IHttpContextAccessor contextAccessor,
            IGraphQLClientFactory graphQLClientFactory,
            ISiteDefinitionRepository siteDefinitionRepository,
            IContentLoader contentLoader) : base(
                localizationService,
                siteDefinitionResolver,
                contentTypeRepository,
                uiDescriptorRegistry,
                editUrlResolver,
                options,
                contentRepository,
                contextAccessor,
                graphQLClientFactory,
                siteDefinitionRepository,
                contentLoader)
        {
        }

        /// <summary>
        /// Localized from the page category resource key on each read, so it follows the UI
        /// language.
        /// </summary>
        public override string Category => LocalizationService.GetString(ContentSearchProviderConstants.PageCategory);

        protected override string ContentType => ContentSearchProviderConstants.PageContentType;

        public override string Area => ContentSearchProviderConstants.PageArea;

        /// <summary>
        /// Tooltip rows resolve under this base, e.g. ".../pages/tooltip/changed", and
        /// ".../pages/tooltip/pagetype" for the page type's localized name.
        /// </summary>
        protected override string ToolTipResourceKeyBase => ContentSearchProviderConstants.PageToolTipResourceKeyBase;

        protected override string ToolTipContentTypeNameResourceKey => ContentSearchProviderConstants.PageToolTipContentTypeNameResourceKey;

        /// <summary>
        /// The same page icon class is used for every page result.
        /// </summary>
        protected override string IconCssClass => ContentSearchProviderConstants.PageIconCssClass;
    }
}
