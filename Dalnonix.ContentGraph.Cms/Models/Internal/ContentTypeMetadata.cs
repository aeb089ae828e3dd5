/*
 * Describes one content type for serialization: its name, display text, sort order, base, content
 * type list and property metadata. Each property carries both a Newtonsoft and a System.Text.Json
 * attribute, so either serializer writes the same camelCase names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class ContentTypeMetadata
    {
        [JsonProperty("name"), JsonPropertyName("name")]
        public string Name { get; set; }
        
        [JsonProperty("abstract"), JsonPropertyName("abstract")]
        public bool Abstract { get; set; }

        [JsonProperty("displayName"), JsonPropertyName("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("sortOrder"), JsonPropertyName("sortOrder")]
        public int SortOrder { get; set; }

        [JsonProperty("description"), JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonProperty("base"), JsonPropertyName("base")]
        public string Base { get; set; }

        [JsonProperty("contentType"), JsonPropertyName("contentType")]
        public IEnumerable<string> ContentType { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add properties without a null check.
        /// </summary>
        [JsonProperty("properties"), JsonPropertyName("properties")]
        public List<ContentTypePropertyMetadata> Properties { get; set; } = new();
    }
}
