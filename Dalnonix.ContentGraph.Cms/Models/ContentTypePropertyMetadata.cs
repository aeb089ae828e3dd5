/*
 * Describes one property of a content type and serializes it with Newtonsoft.Json under camel-case
 * names such as fieldOrder and helpText. These items fill the Properties list of
 * ContentTypeMetadata.
 */
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class ContentTypePropertyMetadata
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("defaultValue")]
        public string DefaultValue { get; set; }

        [JsonProperty("fieldOrder")]
        public int FieldOrder { get; set; }

        [JsonProperty("helpText")]
        public string HelpText { get; set; }

        [JsonProperty("searchable")]
        public bool Searchable { get; set; }

        [JsonProperty("tab")]
        public string Tab { get; set; }

    }
}
