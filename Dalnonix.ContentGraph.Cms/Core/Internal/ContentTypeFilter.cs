/*
 * Rewrites the rich-text helper types in a serialized content type result so they match the
 * configured rich-text format. Filter runs one pass for the searchable variants, whose names end
 * in Search, and one pass for the plain variants. Each pass removes its existing variant types.
 * For the structured or mixed format it then adds a freshly built definition. With the Html format
 * the result is left unchanged.
 */
using EPiServer.ContentApi.Core.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Holds only the two option objects. All the work is done on the result passed to Filter.
    /// </summary>
    internal class ContentTypeFilter
    {
        private readonly QueryOptions _queryOptions;
        private readonly ContentApiOptions _contentApiOptions;

        public ContentTypeFilter(QueryOptions queryOptions, ContentApiOptions contentApiOptions)
        {
            _queryOptions = queryOptions;
            _contentApiOptions = contentApiOptions;
        }

        /// <summary>
        /// Filter type base on document structure option
        /// </summary>
        /// <param name="contentTypeResult"></param>
        public void Filter(ContentTypeSerializeResult contentTypeResult)
        {
            // Adjust the rich text types for searchable and non-searchable parents
            AdjustSupportedTypesForXhtmlStringProperty(ref contentTypeResult, true);
            // The two passes remove and add disjoint sets of names, so neither pass undoes the
            // other and their order does not matter.
            AdjustSupportedTypesForXhtmlStringProperty(ref contentTypeResult, false);
        }

        private void AdjustSupportedTypesForXhtmlStringProperty(ref ContentTypeSerializeResult contentTypeSerializeResult, bool isSearchableParent)
        {
            // With Html, any helper types already in the result are kept as they are.
            if (_contentApiOptions.RichTextFormat == RichTextFormat.Html)
            {
                return;
            }

            // IStructuredNodeSearch is removed in the searchable pass and is never added back by
            // either format branch.
            var typesNeedToRemoveForXhtmlString = new System.Collections.Generic.List<string>();
            if (isSearchableParent)
            {
                typesNeedToRemoveForXhtmlString.Add("IStructuredNodeSearch");
                typesNeedToRemoveForXhtmlString.Add("StructuredElementNodeSearch");
                typesNeedToRemoveForXhtmlString.Add("MixedHtmlModelSearch");
            }
            else
            {
                typesNeedToRemoveForXhtmlString.Add("StructuredElementNode");
                typesNeedToRemoveForXhtmlString.Add("MixedHtmlModel");
            }

            // ToList takes a snapshot first, so removing items does not change the list while it
            // is being enumerated.
            foreach (var item in contentTypeSerializeResult.PropertyTypes.Where(type => typesNeedToRemoveForXhtmlString.Contains(type.Name)).ToList())
            {
                contentTypeSerializeResult.PropertyTypes.Remove(item);
            }

            // By default the Structure field is an indexed String. With RichTextStructAsJson it
            // becomes JSON and is not indexed, in both the structured and mixed definitions.
            var structType = "String";
            bool indexStruct = true;
            if (_queryOptions.RichTextStructAsJson)
            {
                structType = "JSON";
                indexStruct = false;
            }
            // A non-Html format other than the two handled here only removes types and adds none.
            if (_contentApiOptions.RichTextFormat == RichTextFormat.StructuredData)
            {
                var structNodeTypeMetadata = new PropertyTypeMetadata()
                {
                    Name = (isSearchableParent) ? "StructuredElementNodeSearch" : "StructuredElementNode",
                    Properties = new System.Collections.Generic.List<PropertyValueTypeMetadata>()
                    {
                        new PropertyValueTypeMetadata() { Name = "Structure", Type = structType, Searchable = false, Index = indexStruct },
                        new PropertyValueTypeMetadata() { Name = "Text", Type = "String", Searchable = isSearchableParent }
                    }
                };
                // The added model carries the same name as its metadata, so the next pass or the
                // next Filter call finds and removes it by that name.
                contentTypeSerializeResult.PropertyTypes.Add(new CustomPropertyTypeModel() { Name = (isSearchableParent) ? "StructuredElementNodeSearch" : "StructuredElementNode", PropertyTypeMetadata = structNodeTypeMetadata });
            }
            // The mixed definition adds a non-searchable Html field beside the Structure and Text
            // fields. Text is searchable only in the Search variant.
            if (_contentApiOptions.RichTextFormat == RichTextFormat.HtmlAndStructuredData)
            {
                var mixedTypeMetadata = new PropertyTypeMetadata()
                {
                    Name = (isSearchableParent) ? "MixedHtmlModelSearch" : "MixedHtmlModel",
                    Properties = new System.Collections.Generic.List<PropertyValueTypeMetadata>()
                    {
                        new PropertyValueTypeMetadata() { Name = "Html", Type = "String", Searchable = false },
                        new PropertyValueTypeMetadata() { Name = "Structure", Type = structType, Searchable = false, Index = indexStruct },
                        new PropertyValueTypeMetadata() { Name = "Text", Type = "String", Searchable = isSearchableParent }
                    }
                };
                contentTypeSerializeResult.PropertyTypes.Add(new CustomPropertyTypeModel() { Name = (isSearchableParent) ? "MixedHtmlModelSearch" : "MixedHtmlModel", PropertyTypeMetadata = mixedTypeMetadata });
            }
        }
    }
}
