/*
 * Reports whether the content version the model points at is the common draft, by loading that
 * version from IContentVersionRepository through the ToContentReference conversion of the model's
 * ContentLink.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;

[ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Transient)]
public class IsCommonDraftContentApiModelProperty : IContentApiModelProperty
{
    private readonly IContentVersionRepository _contentVersionRepository;

    public IsCommonDraftContentApiModelProperty()
        : this(ServiceLocator.Current.GetInstance<IContentVersionRepository>())
    {
    }

    public IsCommonDraftContentApiModelProperty(IContentVersionRepository contentVersionRepository)
    {
        _contentVersionRepository = contentVersionRepository;
    }

    public string Name => "IsCommonDraft";

    public object GetValue(ContentApiModel contentApiModel)
    {
        // Without a link there is nothing to look up, so the answer is false.
        if (contentApiModel?.ContentLink == null)
            return false;

        var contentVersion = _contentVersionRepository.Load(contentApiModel.ContentLink.ToContentReference());

        // A version the repository doesn't return also counts as false.
        return contentVersion?.IsCommonDraft ?? false;
    }
}
