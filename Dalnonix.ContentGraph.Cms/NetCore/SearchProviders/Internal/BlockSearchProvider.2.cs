/*
 * Block flavour of the Content Graph search. It fixes the base class to BlockData and BlockType,
 * so only hits that load as blocks survive, and it supplies the block area, category, icon and
 * tooltip resource keys. All querying, filtering and result building happen in
 * ContentSearchProviderBase.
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
    /// The SearchProvider attribute lets the shell's search discover this class, and its
    /// constructor arguments come from the container.
    /// </summary>
    [SearchProvider]
    public class BlockSearchProvider : ContentSearchProviderBase<BlockData, BlockType>
    {
        public BlockSearchProvider(
            LocalizationService localizationService,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<BlockType> contentTypeRepository,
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
        /// The category text is looked up from the block category resource key on each read, so it
        /// follows the current UI language.
        /// </summary>
        public override string Category => LocalizationService.GetString(ContentSearchProviderConstants.BlockCategory);

        protected override string ContentType => ContentSearchProviderConstants.BlockContentType;

        public override string Area => ContentSearchProviderConstants.BlockArea;

        /// <summary>
        /// Tooltip rows resolve under this base, e.g. ".../blocks/tooltip/id", and
        /// ".../blocks/tooltip/blocktype" for the type name row.
        /// </summary>
        protected override string ToolTipResourceKeyBase => ContentSearchProviderConstants.BlockToolTipResourceKeyBase;

        protected override string ToolTipContentTypeNameResourceKey => ContentSearchProviderConstants.BlockToolTipContentTypeNameResourceKey;

        protected override string IconCssClass => ContentSearchProviderConstants.BlockIconCssClass;
    }
}
