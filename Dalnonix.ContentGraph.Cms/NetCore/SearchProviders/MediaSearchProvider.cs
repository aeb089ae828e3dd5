using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.SearchProviders.Internal;
using Dalnonix.Query.Base;
using System;


namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders
{
    [SearchProvider]
    public class MediaSearchProvider : ContentSearchProviderBase<MediaData, ContentType>
    {
        [Obsolete("Use the constructor overload that accepts IContentProviderManager and IContentAccessEvaluator. Retained for binary compatibility.")]
        public MediaSearchProvider(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<ContentType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, IContentRepository contentRepository, IHttpContextAccessor contextAccessor, IClient client, IOptions<QueryOptions> queryOptions)
            : this(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, contentRepository, contextAccessor, client, queryOptions,
                   EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IContentProviderManager>(),
                   EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IContentAccessEvaluator>())
        {
        }

        public MediaSearchProvider(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<ContentType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, IContentRepository contentRepository, IHttpContextAccessor contextAccessor, IClient client, IOptions<QueryOptions> queryOptions, IContentProviderManager contentProviderManager, IContentAccessEvaluator contentAccessEvaluator)
            : base(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, contentRepository, contextAccessor, client, queryOptions, contentProviderManager, contentAccessEvaluator)
        {
        }

        protected override bool ScopeToCurrentSiteAssetsWhenNoRoots => true;

        public override string Category => LocalizationService.GetString("/dalnonix/contentgraph/search/files/category");
        protected override string ContentType => ContentSearchProviderConstants.MediaContentType;
        public override string Area => ContentSearchProviderConstants.MediaArea; //Do not edit

        protected override string ToolTipResourceKeyBase => ContentSearchProviderConstants.MediaToolTipResourceKeyBase;

        protected override string ToolTipContentTypeNameResourceKey => ContentSearchProviderConstants.MediaToolTipContentTypeNameResourceKey;

        protected override string IconCssClass => ContentSearchProviderConstants.MediaIconCssClass;
    }
}
