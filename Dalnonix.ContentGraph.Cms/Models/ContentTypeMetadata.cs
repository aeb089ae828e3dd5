/*
 * Describes one content type for Newtonsoft.Json and maps each property to a camel-case JSON name.
 * Properties starts as an empty list so callers can add to it directly, while ContentType stays
 * null until it is set.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Models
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

        [JsonProperty("contentType")]
        public IEnumerable<string> ContentType { get; set; }

        [JsonProperty("properties")] public List<ContentTypePropertyMetadata> Properties { get; set; } = new List<ContentTypePropertyMetadata>();
    }
}
