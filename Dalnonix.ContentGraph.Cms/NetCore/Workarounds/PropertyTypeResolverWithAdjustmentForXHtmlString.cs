/*
 * Chooses the property type reported for a named property of a content type, overriding the base
 * choice for rich-text properties. It finds the property definition by name and maps its
 * definition type to a model type. If that model is XhtmlPropertyModel, it returns IRichTextModel
 * when the configured rich-text format is SOLR or GraphQL, and string for any other format. Every
 * other property falls through to the base resolver.
 */
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ContentApi.Core.Serialization.RichText;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using System;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Workarounds;

internal class PropertyTypeResolverWithAdjustmentForXHtmlString : CustomPropertyTypeResolver
{
    private readonly TypeModelResolver _typeModelResolver;
    private readonly IOptions<ContentApiOptions> _contentApiOptions;

    public PropertyTypeResolverWithAdjustmentForXHtmlString(
        TypeModelResolver typeModelResolver,
        IOptions<ContentApiOptions> contentApiOptions,
        IContentTypeRepository contentTypeRepository) :
        base(typeModelResolver, contentTypeRepository)
    {
        _typeModelResolver = typeModelResolver;
        _contentApiOptions = contentApiOptions;
    }

    public override PropertyType ResolveCustomPropertyType(
        ContentType contentType,
        string propName)
    {
        var propertyDefinition = contentType.PropertyDefinitions.FirstOrDefault(pd => pd.Name == propName);
        // If no definition has that name, null is passed to Resolve; a null model type matches
        // neither rich-text case and reaches the base call.
        var typeModelType = _typeModelResolver.Resolve(propertyDefinition?.Type.DefinitionType)?.ModelType;

        var isRichTextMustSkipResolvePropertyType = typeModelType == typeof(XhtmlPropertyModel) && (_contentApiOptions.Value.RichTextFormat is RichTextFormat.SOLR or RichTextFormat.GraphQL);

        if (isRichTextMustSkipResolvePropertyType)
            return new PropertyType(typeof(IRichTextModel));

        if (typeModelType == typeof(XhtmlPropertyModel) && !isRichTextMustSkipResolvePropertyType)
            return new PropertyType(typeof(string));

        return base.ResolveCustomPropertyType(contentType, propName);
    }
}
