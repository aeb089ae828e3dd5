/*
 * Declares the per-property checks used when content properties are prepared for the external
 * service: whether a property of a content type is searchable, skipped, required, indexed, ignored
 * or an XHTML string field, plus lookups for its definition, type name and indexing mode.
 */
using System.Reflection;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

public interface IPropertyUtil
{
    bool IsSearchable(ContentType contentType, string propertyKey, PropertyTransformerContext context = null, object propertyValue = null);
    bool IsSkipped(ContentType contentType, string propertyKey);
    bool IsRequired(ContentType contentType, string propertyKey);
    bool CanAddTypeSuffix(PropertyTransformerContext context, object propertyValue);
    bool IsIndexed(ContentType contentType, string propertyKey);
    PropertyIndexingMode? GetGraphPropertyAttributeAction(ContentType contentType, string propertyKey);
    bool IsCMSSearchableSet(ContentType contentType, string propertyKey);
    PropertyDefinition GetPropertyDefinition(ContentType contentType, string propertyName);
    /// <summary>
    /// Takes its names as params, so a caller may pass one type name or several.
    /// </summary>
    string GetTypeName(params string[] typeNames);
    bool IsIgnored(ContentPropertyWrapper contentPropertyWrapper);
    bool IsIgnored(PropertyInfo propertyInfo);
    bool IsXhtmlStringField(ContentType contentType, string propertyKey);
}
