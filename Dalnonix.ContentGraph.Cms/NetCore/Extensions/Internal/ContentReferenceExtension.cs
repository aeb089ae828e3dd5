/*
 * Builds a ContentReference from a model reference, using 0 when WorkId is null; a null Id makes
 * Value throw InvalidOperationException.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

public static class ContentReferenceExtension
{
    public static ContentReference ToContentReference(this ContentModelReference contentModelReference)
    {
        return ContentReferenceUtils.Create(contentModelReference.Id!.Value, contentModelReference.WorkId ?? 0, contentModelReference.ProviderName);
    }
}
