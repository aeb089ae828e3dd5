/*
 * Holds one property definition of a content type, with its type, default value, field order, help
 * text, searchable flag and tab, serialized through Newtonsoft camel-case names.
 */
using Newtonsoft.Json;

namespace Dalnonix.Query.Synchronizer.Models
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
