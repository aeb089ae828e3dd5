/*
 * Builds the key a property is indexed under by appending suffixes to the caller's key in place.
 * Transform may first add "$$" plus a type suffix when field-collision prevention is on, then adds
 * "___skip" or "___searchable"; CreateContext builds child contexts that share the same property
 * util.
 */
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public class PropertyTransformer
{
    private readonly IPropertyUtil _propertyUtil;
    private readonly IOptions<QueryOptions> _queryOptionsAccessor;

    public PropertyTransformer(IPropertyUtil propertyUtil, IOptions<QueryOptions> queryOptionsAccessor)
    {
        _propertyUtil = propertyUtil;
        _queryOptionsAccessor = queryOptionsAccessor;
    }

    public void Transform(PropertyTransformerContext context, ref string propertyKey, object value)
    {
        // If the type suffix comes out as "String" and the property is searchable, "Title" becomes
        // "Title$$String___searchable".
        if (_queryOptionsAccessor.Value.PreventFieldCollision && _propertyUtil.CanAddTypeSuffix(context, value))
        {
            propertyKey += "$$" + GetTypeSuffix(context, value);
        }

        // Skip wins over searchable: an output-only property, or rich text kept as a JSON
        // structure, is never marked searchable.
        if (context.ThisPropertyIndexingMode == PropertyIndexingMode.OutputOnly ||
            (_queryOptionsAccessor.Value.RichTextStructAsJson && context.IsXhtmlStructField))
        {
            propertyKey += "___skip";
        }
        else if (_propertyUtil.IsSearchable(null, string.Empty, context, value))
        {
            propertyKey += "___searchable";
        }
    }

    private string GetTypeSuffix(PropertyTransformerContext context, object value)
    {
        // Same condition as the skip branch in Transform, so rich text stored as JSON gets "JSON"
        // as its type suffix.
        if (_queryOptionsAccessor.Value.RichTextStructAsJson && context.IsXhtmlStructField)
        {
            return "JSON";
        }
        
        // The declared property type is preferred; the value's runtime type is used only when none
        // was given.
        var type = context.PropertyType ?? value?.GetType();
        var typeSuffix = type.GetPropertyDataTypeNameWithoutBracket();

        if (_queryOptionsAccessor.Value.UseDateTimeGQLType && GraphDateTimeConverter.IsDateType(typeSuffix))
        {
            return GraphDateTimeConverter.ConvertToDateTime(typeSuffix);
        }
        else
        {
            return typeSuffix;
        }
    }

    public PropertyTransformerContext CreateContext(PropertyTransformerContext parentContext,
        PropertyContainerType containerType, ContentType contentType, Type propertyType, string propertyKey)
    {
        return new PropertyTransformerContext(parentContext, containerType, contentType, propertyType, propertyKey,
            _propertyUtil);
    }
}
