/*
 * Lists the properties of a content item once each. First come the public non-indexer properties
 * of its original CLR type, read by reflection. After them come the entries of its property
 * collection whose names the class does not define.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public static class IContentExtensions
{
    public static IEnumerable<ContentPropertyWrapper> GetIContentProperties(this IContent content)
    {
        IEnumerable<ContentPropertyWrapper> definedProperties = content.GetOriginalType()
            .GetProperties()
            .Where(p => !p.GetIndexParameters().Any())
            .Select(p => new ContentPropertyWrapper(content, p));

        // Ignore properties of the content that were already read via reflection.
        HashSet<string> propNamesDefinedInClass = definedProperties
            .Select(p => p.Name)
            .ToHashSet();

        // Names compare case-sensitively, so a collection entry that differs from a class property
        // only by case is still listed.
        IEnumerable<ContentPropertyWrapper> dynamicProperties = content.Property
            .Where(p => !propNamesDefinedInClass.Contains(p.Name))
            .Select(p => new ContentPropertyWrapper(content, p));

        return definedProperties.Concat(dynamicProperties);
    }
}
