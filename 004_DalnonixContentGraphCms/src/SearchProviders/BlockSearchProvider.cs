/*
 * Sets up the shared graph-backed edit-mode search for blocks. The base class runs the query and
 * builds the results. This class only chooses BlockData and BlockType and supplies the block
 * values from ContentSearchProviderConstants. Every constructor dependency goes straight to the
 * base, which checks some of them for null. Category is localized on each read through the base's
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
    /// The attribute registers the class as a shell search provider; the base drops any graph hit
    /// that does not load as BlockData, so only blocks come back from the shared query.
    /// </summary>
    [SearchProvider]
    public class BlockSearchProvider : ContentSearchProviderBase<BlockData, BlockType>, ISearchProvider
    {
        public BlockSearchProvider(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<BlockType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, QueryOptions options, IContentRepository contentRepository, ISiteDefinitionRepository siteDefinitionRepository, IContentLoader contentLoader)
            : base(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, options, contentRepository, siteDefinitionRepository, contentLoader)
        {
        }

        public override string Category => 
            LocalizationService.GetString(ContentSearchProviderConstants.BlockCategory);

        protected override string ContentType => 
            ContentSearchProviderConstants.BlockContentType;

        public override string Area => 
            ContentSearchProviderConstants.BlockArea;

        /// <summary>
        /// A non-empty base key turns tooltips on: block results get an id row and a block type
        /// row, plus changed and created rows for change-trackable content.
        /// </summary>
        protected override string ToolTipResourceKeyBase => 
            ContentSearchProviderConstants.BlockToolTipResourceKeyBase;

        protected override string ToolTipContentTypeNameResourceKey => 
            ContentSearchProviderConstants.BlockToolTipContentTypeNameResourceKey;

        protected override string IconCssClass =>
            ContentSearchProviderConstants.BlockIconCssClass;
    }
}
