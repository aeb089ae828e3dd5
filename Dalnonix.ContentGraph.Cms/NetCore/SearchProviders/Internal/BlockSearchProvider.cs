/*
 * Adds a block search area to the CMS editor's search, built on ContentSearchProviderBase with
 * BlockData and BlockType, which does the searching. The class itself only supplies the
 * constructor wiring and the area name, category, tooltip keys, icon and scoping flag that the
 * base reads.
 */
#nullable disable
using System;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.Query.Base;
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

namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders.Internal
{
    /// <summary>
    /// The SearchProvider attribute lets EPiServer Shell find this class and list it among the
    /// editor's search providers.
    /// </summary>
    [SearchProvider]
    public class BlockSearchProvider : ContentSearchProviderBase<BlockData, BlockType>
    {
        /// <summary>
        /// Older overload without a provider manager or access evaluator. It resolves both from
        /// ServiceLocator.Current and chains to the full constructor, so both overloads end in the
        /// same base call.
        /// </summary>
        [Obsolete("Use the constructor overload that accepts IContentProviderManager and IContentAccessEvaluator. Retained for binary compatibility.")]
        public BlockSearchProvider(
            LocalizationService localizationService,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<BlockType> contentTypeRepository,
            UIDescriptorRegistry uiDescriptorRegistry,
            EditUrlResolver editUrlResolver,
            IContentRepository contentRepository,
            IHttpContextAccessor contextAccessor,
            IClient client,
            IOptions<QueryOptions> queryOptions)
            : this(
                localizationService,
                siteDefinitionResolver,
                contentTypeRepository,
                uiDescriptorRegistry,
                editUrlResolver,
                contentRepository,
                contextAccessor,
                client,
                queryOptions,
                ServiceLocator.Current.GetInstance<IContentProviderManager>(),
                ServiceLocator.Current.GetInstance<IContentAccessEvaluator>())
        {
        }

        /// <summary>
        /// Passes every dependency straight to the base, naming the last two arguments.
        /// </summary>
        public BlockSearchProvider(
            LocalizationService localizationService,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<BlockType> contentTypeRepository,
            UIDescriptorRegistry uiDescriptorRegistry,
            EditUrlResolver editUrlResolver,
            IContentRepository contentRepository,
            IHttpContextAccessor contextAccessor,
            IClient client,
            IOptions<QueryOptions> queryOptions,
            IContentProviderManager contentProviderManager,
            IContentAccessEvaluator contentAccessEvaluator)
            : base(
                localizationService,
                siteDefinitionResolver,
                contentTypeRepository,
                uiDescriptorRegistry,
                editUrlResolver,
                contentRepository,
                contextAccessor,
                client,
                queryOptions,
                contentProviderManager: contentProviderManager,
                contentAccessEvaluator: contentAccessEvaluator)
        {
        }

        /// <summary>
        /// Turned on for blocks; the base class reads this flag.
        /// </summary>
        protected override bool ScopeToCurrentSiteAssetsWhenNoRoots => true;

        /// <summary>
        /// Category text comes from this package's own resource path, while the tooltip keys below
        /// reuse the shell's block tooltip resources.
        /// </summary>
        public override string Category => LocalizationService.GetString("/dalnonix/contentgraph/search/blocks/category");

        protected override string ContentType => "Block";

        /// <summary>
        /// Area key under which the editor search lists this provider's results.
        /// </summary>
        public override string Area => "CMS/blocks-graph";

        /// <summary>
        /// Tooltips are built from this key base, with "blocktype" as the key for the content type
        /// name.
        /// </summary>
        protected override string ToolTipResourceKeyBase => "/shell/cms/search/blocks/tooltip";

        protected override string ToolTipContentTypeNameResourceKey => "blocktype";

        protected override string IconCssClass => "epi-resourceIcon epi-resourceIcon-block";
    }
}
