/*
 * Describes one property of a content type for JSON output. The constructor with arguments fills
 * the name and help text and takes the index and searchable flags from IPropertyUtil; Type is left
 * unset there.
 */
using EPiServer.DataAbstraction;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class ContentTypePropertyMetadata
    {
        public ContentTypePropertyMetadata()
        {
        }

        public ContentTypePropertyMetadata(string propertyName, object icontentPropertyValue, PropertyDefinition propDef, ContentType contentType, IPropertyUtil propertyUtil)
        {
            Name = propertyName;
            // A missing property definition gives an empty help text rather than null.
            HelpText = propDef?.HelpText ?? string.Empty;
            Index = propertyUtil.IsIndexed(contentType, propertyName);
            // Both the property value and the content type are passed on; the third argument is
            // null.
            Searchable = propertyUtil.IsSearchable(contentType, propertyName, null, icontentPropertyValue);
        }

        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("helpText")]
        public string HelpText { get; set; }

        /// <summary>
        /// The default of true applies only with the parameterless constructor, because the other
        /// constructor always overwrites it.
        /// </summary>
        [JsonProperty("index")]
        public bool Index { get; set; } = true;

        [JsonProperty("searchable")]
        public bool Searchable { get; set; }
    }
}
