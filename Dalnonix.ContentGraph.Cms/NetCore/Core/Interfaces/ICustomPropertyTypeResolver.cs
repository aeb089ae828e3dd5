/*
 * Declares resolving a property type from a content type and a property key; the alias makes
 * PropertyType mean the add-on's own type, not the CMS type of that name.
 */
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using PropertyType = Dalnonix.ContentGraph.Cms.NetCore.Core.Internal.PropertyType;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Interfaces
{
    internal interface ICustomPropertyTypeResolver
    {
        PropertyType ResolveCustomPropertyType(ContentType contentType, string key);
    }
}
