/*
 * Chooses which property converter serializes a property, and only does so while a content graph
 * context is active. Content areas, content area items, page and content references, reference
 * lists, link items and link collections all go to one shared converter, and block properties go
 * to the block converter. Any other property, or any property outside a graph context, returns
 * null so that a different provider handles it.
 */
using EPiServer.Core;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.SpecializedProperties;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public class ContentGraphPropertyConverterProvider : IPropertyConverterProvider
{
    private readonly IContentGraphContextAccessor _contentGraphContextAccessor;
    private readonly ContentGraphPropertyConverter _contentGraphPropertyConverter;
    private readonly ContentGraphBlockPropertyConverter _contentGraphBlockProperty;

    /// <inheritdoc />
    public int SortOrder => 1000;

    public ContentGraphPropertyConverterProvider(
        IContentGraphContextAccessor contentGraphContextAccessor,
        ContentGraphPropertyConverter contentGraphPropertyConverter,
        ContentGraphBlockPropertyConverter contentGraphBlockPropertyConverter)
    {
        _contentGraphContextAccessor = contentGraphContextAccessor;
        _contentGraphPropertyConverter = contentGraphPropertyConverter;
        _contentGraphBlockProperty = contentGraphBlockPropertyConverter;
    }

    /// <inheritdoc />
    public IPropertyConverter Resolve(PropertyData propertyData)
    {
        // With no active content graph context, every property is declined, so ordinary Content
        // API serialization is unaffected.
        if (_contentGraphContextAccessor.Context == null)
            return null;

        if ((propertyData is PropertyContentArea
             || propertyData is PropertyPageReference
             || propertyData is PropertyContentReference
             || propertyData is PropertyLinkCollection
             || propertyData is PropertyContentReferenceList
             || propertyData is PropertyLinkItem
             || propertyData is PropertyContentAreaItem))
            return _contentGraphPropertyConverter;

        // This check runs after the reference and link types, so block properties that implement
        // IPropertyBlock go to the block converter.
        if (propertyData is IPropertyBlock)
            return _contentGraphBlockProperty;

        // Returning null hands the property to whichever other provider can resolve it.
        return null;
    }
}
