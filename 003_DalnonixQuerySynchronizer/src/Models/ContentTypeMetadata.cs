/*
 * Holds the description of one content type and its properties for JSON output, with property
 * names fixed to camelCase through Newtonsoft attributes. Those names take effect only when
 * Newtonsoft.Json does the serializing, because System.Text.Json ignores JsonProperty.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace Dalnonix.Query.Synchronizer.Models
{
    public class ContentTypeMetadata
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("abstract")]
        public bool Abstract { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("base")]
        public string Base { get; set; }

        /// <summary>
        /// A list of strings, serialized as a JSON array; null gives a JSON null instead of an
        /// empty array.
        /// </summary>
        [JsonProperty("contentType")]
        public IEnumerable<string> ContentType { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add properties directly and an untouched type
        /// serializes as [] rather than null.
        /// </summary>
        [JsonProperty("properties")]
        public List<ContentTypePropertyMetadata> Properties { get; set; } = new List<ContentTypePropertyMetadata>();
    }

    /// <summary>
    /// Describes a single property of a content type, nested inside ContentTypeMetadata.Properties.
    /// </summary>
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
