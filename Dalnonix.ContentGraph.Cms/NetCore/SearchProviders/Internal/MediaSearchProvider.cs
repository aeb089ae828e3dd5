/*
 * Media flavour of the Content Graph search. With MediaData and plain ContentType as type
 * arguments, only hits that load as media stay, and it supplies the files area, media category and
 * icon. Searching and result building are inherited from ContentSearchProviderBase.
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
    public class MediaSearchProvider : ContentSearchProviderBase<MediaData, ContentType>
    {
        public MediaSearchProvider(
            LocalizationService localizationService,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<ContentType> contentTypeRepository,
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
        /// Localized from the media category resource key on each read.
        /// </summary>
        public override string Category => LocalizationService.GetString(ContentSearchProviderConstants.MediaCategory);

        protected override string ContentType => ContentSearchProviderConstants.MediaContentType;

        public override string Area => ContentSearchProviderConstants.MediaArea;

        /// <summary>
        /// Both tooltip keys are empty strings, so CreateToolTip in the base adds no tooltip rows
        /// to media results.
        /// </summary>
        protected override string ToolTipResourceKeyBase => ContentSearchProviderConstants.MediaToolTipResourceKeyBase;

        protected override string ToolTipContentTypeNameResourceKey => ContentSearchProviderConstants.MediaToolTipContentTypeNameResourceKey;

        /// <summary>
        /// The same icon class is used for every media result, whatever its media type.
        /// </summary>
        protected override string IconCssClass => ContentSearchProviderConstants.MediaIconCssClass;
    }
}
