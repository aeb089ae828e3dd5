/*
 * Rewrites a property's output field name for the search index, and for rich text values it also
 * reshapes the value dictionary. Transform works on the key passed by reference. First it may
 * append a type suffix after "$$" when collision prevention is on. Next it adds either a "___skip"
 * marker, which ends processing, or a "___searchable" marker. For searchable XHTML string fields
 * it then renames the Structure and Html entries and adds a plain-text entry. Contexts for nested
 * properties come from CreateContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public class PropertyTransformer
{
    private readonly IPropertyUtil _propertyUtil;
    private readonly QueryOptions _queryOptions;
    /// <summary>
    /// StructureName and HtmlName also serve as case-insensitive prefixes when matching incoming
    /// dictionary keys.
    /// </summary>
    private const string StructureName = "Structure";
    private const string StructureNameWithJson = "Structure$$JSON";
    private const string StructureNameWithString = "Structure$$String";
    private const string HtmlName = "Html";
    private const string HtmlNameWithType = "Html$$String";

    private const string TextName = "Text___searchable";

    private const string TextNameWithType =
        "Text$$String___searchable";
    
    public PropertyTransformer(IPropertyUtil propertyUtil, IOptions<QueryOptions> queryOptions)
    {
        _propertyUtil = propertyUtil;
        _queryOptions = queryOptions.Value;
    }

    /// <summary>
    ///     Transform the property by checking the info from the context.
    /// </summary>
    public void Transform(PropertyTransformerContext context, ref string propertyKey, object value)
    {
        // Example: with PreventFieldCollision on and CanAddTypeSuffix true, key Title becomes
        // Title$$ followed by the suffix. For a CMS content type the suffix is empty, which leaves
        // Title$$.
        if (_queryOptions.PreventFieldCollision
            && _propertyUtil.CanAddTypeSuffix(context, value))
        {
            propertyKey = propertyKey + "$$" + GetTypeSuffix(context, value);
        }

        // Skip wins over searchable and ends the method, so a skipped field never gets
        // ___searchable or rich text reshaping. Only this property's own mode is checked, not the
        // inherited one, and the struct test applies only when RichTextStructAsJson is on.
        if (context.ThisPropertyIndexingMode == PropertyIndexingMode.OutputOnly
            || _queryOptions.RichTextStructAsJson && context.IsXhtmlStructField)
        {
            propertyKey += "___skip";
            return;
        }

        if (_propertyUtil.IsSearchable(null, string.Empty, context, value))
        {
            propertyKey += "___searchable";

            if (context.IsXhtmlStringField)
            {
                if (value is IDictionary<string, object> dictionary)
                {
                    string structuredText = null;

                    // Iterates over a copy of the keys so entries can be removed and re-added
                    // during the loop. Keys added here are not visited again.
                    foreach (string contentKey in dictionary.Keys.ToArray())
                    {
                        if (contentKey.StartsWith(StructureName, StringComparison.OrdinalIgnoreCase)
                            && dictionary.TryGetValue(contentKey, out object structureObject) &&
                            structureObject is string structureJson)
                        {
                            // Plain text is extracted only once, from whichever Structure or Html
                            // entry comes first in key order. Later entries are renamed but not
                            // read again.
                            if (structuredText == null)
                            {
                                structuredText = StructuredTextExtractor.FromStructureJson(structureJson);
                            }

                            dictionary.Remove(contentKey);

                            // With PreventFieldCollision and RichTextStructAsJson on/on, on/off,
                            // off/on and off/off, the name becomes Structure$$JSON___skip,
                            // Structure$$String, Structure___skip or Structure respectively.
                            string structureKeyName = _queryOptions.PreventFieldCollision
                                ? _queryOptions.RichTextStructAsJson ? $"{StructureNameWithJson}___skip" : StructureNameWithString
                                : _queryOptions.RichTextStructAsJson
                                    ? $"{StructureName}___skip"
                                    : StructureName;
                            dictionary[structureKeyName] = structureJson;
                        }

                        if (contentKey.StartsWith(HtmlName, StringComparison.OrdinalIgnoreCase) &&
                            dictionary.TryGetValue(contentKey, out object htmlObject) && htmlObject is string html)
                        {
                            if (structuredText == null)
                            {
                                structuredText = StructuredTextExtractor.FromHtml(html);
                            }

                            dictionary.Remove(contentKey);

                            string htmlKeyName = _queryOptions.PreventFieldCollision ? HtmlNameWithType : HtmlName;
                            dictionary[htmlKeyName] = html;
                        }
                    }

                    // The text entry is added only when extraction produced non-empty text. Its
                    // name already carries the ___searchable marker.
                    if (!string.IsNullOrEmpty(structuredText))
                    {
                        string textKeyName = _queryOptions.PreventFieldCollision
                            ? TextNameWithType
                            : TextName;

                        dictionary[textKeyName] = structuredText;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Suffix rules, in order: JSON for a rich text structure field when RichTextStructAsJson is
    /// on, and empty for a CMS content type. Otherwise the suffix is a name built from the
    /// context's runtime type or, failing that, from the value's own type.
    /// </summary>
    private string GetTypeSuffix(PropertyTransformerContext context, object value)
    {
        if (_queryOptions.RichTextStructAsJson && context.IsXhtmlStructField)
        {
            return "JSON";
        }

        if (context.PropertyType != null && context.PropertyType.IsCMSContentType)
        {
            //CMS Type does not need suffix
            return string.Empty;
        }

        // For any unknown property type we should rely on runtime type.
        Type runtimeType = context.PropertyType?.RuntimeType;
        if (runtimeType == null)
        {
            runtimeType = value?.GetType();
        }

        return runtimeType.GetPropertyDataTypeNameWithoutBracket(_queryOptions);
    }

    /// <summary>
    /// Passes this transformer's IPropertyUtil, so the context's flags come from the same source
    /// that Transform later consults.
    /// </summary>
    public PropertyTransformerContext CreateContext(PropertyTransformerContext parentContext,
        PropertyContainerType containerType,
        ContentType contentType,
        PropertyType propertyType,
        string propertyKey)
    {
        return new PropertyTransformerContext(parentContext, containerType, contentType, propertyType, propertyKey, _propertyUtil);
    }
}
