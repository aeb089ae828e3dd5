/*
 * Builds CMS content references from an id, a work id and a provider name, or from a serialized
 * content model reference whose missing work id becomes 0.
 */
using EPiServer.Core;
using EPiServer.ContentApi.Core.Serialization.Models;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

internal static class ContentReferenceUtils
{
    public static ContentReference Create(int id, int workId, string providerName)
    {
        return new ContentReference(id) { WorkID = workId, ProviderName = providerName };
    }

    public static ContentReference Create(ContentModelReference contentLink)
    {
        return ContentReferenceUtils.Create(contentLink.Id.Value, contentLink.WorkId ?? 0, contentLink.ProviderName);
    }

}
