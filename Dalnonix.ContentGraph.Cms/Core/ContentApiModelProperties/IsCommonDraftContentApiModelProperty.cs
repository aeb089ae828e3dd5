/*
 * Reports, as an "IsCommonDraft" boolean, whether the content version that the model's ContentLink
 * points to is the common draft. The link is converted with ToContentReference and loaded through
 * IContentVersionRepository. The result falls back to false when IsNull reports the model or its
 * link as null, or when no version is returned.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions;
using Dalnonix.Query.Base.Internal.Helpers;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class IsCommonDraftContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentVersionRepository _contentVersionRepository;

        public IsCommonDraftContentApiModelProperty() : this(ServiceLocator.Current
            .GetInstance<IContentVersionRepository>())
        {
        }

        public IsCommonDraftContentApiModelProperty(IContentVersionRepository contentVersionRepository)
        {
            _contentVersionRepository = contentVersionRepository;
        }

        public string Name => "IsCommonDraft";

        public object GetValue(ContentApiModel contentApiModel)
        {
            if (contentApiModel.IsNull() || contentApiModel.ContentLink.IsNull())
            {
                return false;
            }

            var contentVersion = _contentVersionRepository.Load(contentApiModel.ContentLink.ToContentReference());

            return contentVersion?.IsCommonDraft ?? false;
        }
    }
}
