/*
 * Adds block search to the editor's search by deriving from the shared content search provider for
 * BlockData and BlockType. The base class runs the search with the injected services. This class
 * only supplies the block-specific values: the category label, content type, area, tooltip
 * resource keys and icon class.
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

namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders
{
    /// <summary>
    /// The SearchProvider attribute registers the class with the shell's search, so it is found
    /// without any manual registration.
    /// </summary>
    [SearchProvider]
    public class BlockSearchProvider : ContentSearchProviderBase<BlockData, BlockType>
    {
        /// <summary>
        /// Every service is passed straight to the base constructor, which is why Category can use
        /// the base's LocalizationService.
        /// </summary>
        public BlockSearchProvider(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<BlockType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, IOptions<QueryOptions> options, IContentRepository contentRepository, IHttpContextAccessor contextAccessor, IGraphQLClientFactory graphQLClientFactory, ISiteDefinitionRepository siteDefinitionRepository, IContentLoader contentLoader)
            : base(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, options, contentRepository, contextAccessor, graphQLClientFactory, siteDefinitionRepository, contentLoader)
        {
        }

        /// <summary>
        /// Category is the only value localized when it is read. The other members return constant
        /// keys or names.
        /// </summary>
        public override string Category => LocalizationService.GetString(ContentSearchProviderConstants.BlockCategory);

        protected override string ContentType => ContentSearchProviderConstants.BlockContentType;

        public override string Area => ContentSearchProviderConstants.BlockArea;

        protected override string ToolTipResourceKeyBase => ContentSearchProviderConstants.BlockToolTipResourceKeyBase;

        protected override string ToolTipContentTypeNameResourceKey => ContentSearchProviderConstants.BlockToolTipContentTypeNameResourceKey;

        protected override string IconCssClass => ContentSearchProviderConstants.BlockIconCssClass;
    }
}
