/*
 * Post-processes the result of content type serialization so the schema matches the configured
 * rich text format and date handling. Filter runs the rich text adjustment twice, once for the
 * searchable variants and once for the plain ones. Then, only when UseDateTimeGQLType is set, it
 * rewrites date property types in both the content types and the custom property type JSONs. The
 * rich text step removes existing structured or mixed HTML type definitions and appends freshly
 * generated ones for the active format, so regenerated entries also pass through the date step.
 * The result object is modified in place.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ContentApi.Core.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    internal class ContentTypeFilter
    {
        private readonly QueryOptions _queryOptions;
        private readonly ContentApiOptions _contentApiOptions;

        public ContentTypeFilter(QueryOptions queryOptions, ContentApiOptions contentApiOptions)
        {
            _queryOptions = queryOptions;
            _contentApiOptions = contentApiOptions;
        }

        public void Filter(ContentTypeSerializeResult contentTypeResult)
        {
            AdjustSupportedTypesForXhtmlStringProperty(ref contentTypeResult, true);
            AdjustSupportedTypesForXhtmlStringProperty(ref contentTypeResult, false);
            if (_queryOptions.UseDateTimeGQLType)
            {
                ChangeToDateTimeType(contentTypeResult);
            }
        }

        /// <summary>
        /// Each content type's date-typed properties are converted in place and written back under
        /// the same key; each custom type JSON is reparsed and replaced.
        /// </summary>
        private static void ChangeToDateTimeType(ContentTypeSerializeResult serializeResult)
        {
            foreach (var contentTypeEntry in serializeResult.ContentTypes)
            {
                serializeResult.ContentTypes[contentTypeEntry.Key] = ChangeDateTypeForContentType(contentTypeEntry.Value);
            }

            foreach (var typeJson in serializeResult.CustomPropertyTypeJsons)
            {
                typeJson.Json = ChangeDateTypeForCustomType(typeJson.Json);
            }
        }

        private static string ChangeDateTypeForCustomType(string customTypeJson)
        {
            // A plain substring test avoids parsing JSON that cannot contain a date type; any
            // occurrence of Date, even inside a name, leads to a full parse.
            if (!customTypeJson.Contains("Date"))
            {
                return customTypeJson;
            }

            var customType = JsonConvert.DeserializeObject<PropertyTypeMetadata>(customTypeJson);
            foreach (var propertyValueTypeMetadata in customType.Properties.Where(m => GraphDateTimeConverter.IsDateType(m.Type)))
            {
                propertyValueTypeMetadata.Type = GraphDateTimeConverter.ConvertToDateTime(propertyValueTypeMetadata.Type);
            }
            // Written back with Newtonsoft and nulls omitted, whereas the rich text types below
            // are produced with System.Text.Json.
            return JsonConvert.SerializeObject(customType, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        private static ContentTypeMetadata ChangeDateTypeForContentType(ContentTypeMetadata contentType)
        {
            foreach (var contentTypePropertyMetadata in contentType.Properties.Where(m => GraphDateTimeConverter.IsDateType(m.Type)))
            {
                contentTypePropertyMetadata.Type = GraphDateTimeConverter.ConvertToDateTime(contentTypePropertyMetadata.Type);
            }
            return contentType;
        }

        private void AdjustSupportedTypesForXhtmlStringProperty(ref ContentTypeSerializeResult contentTypeSerializeResult, bool isSearchableParent)
        {
            // With HTML output no structured or mixed types are touched, and the custom type list
            // is left as it was.
            if (_contentApiOptions.RichTextFormat == RichTextFormat.Html)
            {
                return;
            }
            var typesNeedToRemoveForXhtmlString = new List<string>();

            // The searchable pass also removes IStructuredNodeSearch, which neither branch below
            // adds back.
            if (isSearchableParent)
            {
                typesNeedToRemoveForXhtmlString.Add(nameof(IStructuredNodeSearch));
                typesNeedToRemoveForXhtmlString.Add(nameof(StructuredElementNodeSearch));
                typesNeedToRemoveForXhtmlString.Add(nameof(MixedHtmlModelSearch));
            }
            else
            {
                typesNeedToRemoveForXhtmlString.Add(nameof(StructuredElementNode));
                typesNeedToRemoveForXhtmlString.Add(nameof(MixedHtmlModel));
            }

            // ToList materializes the matches first, so entries can be removed from the list being
            // filtered without enumerating it while it changes.
            foreach (var type in contentTypeSerializeResult.CustomPropertyTypeJsons.Where(type => typesNeedToRemoveForXhtmlString.Contains(type.Name)).ToList())
            {
                contentTypeSerializeResult.CustomPropertyTypeJsons.Remove(type);
            }

            //Create JSON type for StructuredElementNode
            var propertyType = "String";
            // Defaults: a String structure that is searchable only in the searchable pass, with
            // Index null so that it is left out of the JSON.
            var propertyValueSearchable = isSearchableParent;
            bool? propertyValueIndex = null;
            // With RichTextStructAsJson the structure becomes a JSON value that is neither
            // searchable nor indexed, in both passes.
            if (_queryOptions.RichTextStructAsJson)
            {
                propertyType = "JSON";
                propertyValueSearchable = false;
                propertyValueIndex = false;
            }
            // For the structured format the type holds only the Structure field; when the format
            // is neither Structured nor MixedHtml, the removal above is all that happens.
            if (_contentApiOptions.RichTextFormat == RichTextFormat.Structured)
            {
                var structuredPropModel = new PropertyTypeMetadata
                {
                    Name = isSearchableParent ? nameof(StructuredElementNodeSearch) : nameof(StructuredElementNode),
                    Properties = new List<PropertyValueTypeMetadata>
                        {
                            new PropertyValueTypeMetadata
                            {
                                Name = nameof(StructuredElementNode.Structure),
                                Type = propertyType,
                                Searchable = propertyValueSearchable,
                                Index = propertyValueIndex
                            }
                        }
                };
                contentTypeSerializeResult.CustomPropertyTypeJsons.Add(new CustomPropertyTypeModel { Name = isSearchableParent ? nameof(StructuredElementNodeSearch) : nameof(StructuredElementNode), Json = SerializeIgnoreNull(structuredPropModel) });
            }

            //Create JSON type for MixedHtml
            if (_contentApiOptions.RichTextFormat == RichTextFormat.MixedHtml)
            {
                var mixedHtmlPropModel = new PropertyTypeMetadata
                {
                    Name = isSearchableParent ? nameof(MixedHtmlModelSearch) : nameof(MixedHtmlModel),
                    Properties = new List<PropertyValueTypeMetadata>
                        {
                            new PropertyValueTypeMetadata
                            {
                                // Html is always a String, searchable only in the searchable pass
                                // and unaffected by RichTextStructAsJson; Structure follows the
                                // settings chosen above.
                                Name = nameof(MixedHtmlModel.Html),
                                Type = "String",
                                Searchable = isSearchableParent
                            },
                            new PropertyValueTypeMetadata
                            {
                                Name = nameof(MixedHtmlModel.Structure),
                                Type = propertyType,
                                Searchable = propertyValueSearchable,
                                Index = propertyValueIndex
                            }
                        }
                };
                contentTypeSerializeResult.CustomPropertyTypeJsons.Add(new CustomPropertyTypeModel { Name = isSearchableParent ? nameof(MixedHtmlModelSearch) : nameof(MixedHtmlModel), Json = SerializeIgnoreNull(mixedHtmlPropModel) });
            }
        }

        private static string SerializeIgnoreNull(PropertyTypeMetadata propertyTypeMetadata)
        {
            // Null members, such as an unset Index, are omitted rather than written as null.
            return System.Text.Json.JsonSerializer.Serialize(propertyTypeMetadata, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        }
    }
}
