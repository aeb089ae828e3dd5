/*
 * Maps a named property of a content type to a PropertyType. A block property resolves to the
 * block's own content type, loaded by GUID. Any other property goes through the delivery API type
 * model resolver, with ResolveOriginalTypeFromIPropertyModel applied to its model type.
 */
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Interfaces;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

internal class CustomPropertyTypeResolver : ICustomPropertyTypeResolver
{
    private readonly TypeModelResolver _typeModelResolver;
    private readonly IContentTypeRepository _contentTypeRepository;

    public CustomPropertyTypeResolver(
        TypeModelResolver typeModelResolver,
        IContentTypeRepository contentTypeRepository)
    {
        _typeModelResolver = typeModelResolver;
        _contentTypeRepository = contentTypeRepository;
    }

    public virtual PropertyType ResolveCustomPropertyType(ContentType contentType, string propName)
    {
        // An unknown name leaves both the definition and the type null. The null type is still
        // passed to Resolve, and a null model gives new PropertyType(null).
        var propertyDefinition = contentType.PropertyDefinitions.FirstOrDefault(pd => pd.Name == propName);
        var type = propertyDefinition?.Type.DefinitionType;
        if (propertyDefinition?.Type is BlockPropertyDefinitionType blockPropertyDefinitionType)
        {
            var blockGuid = blockPropertyDefinitionType.BlockType.GUID;
            return new PropertyType(_contentTypeRepository.Load(blockGuid));
        }

        return new PropertyType(_typeModelResolver.Resolve(type)?.ModelType.ResolveOriginalTypeFromIPropertyModel());
    }
}
