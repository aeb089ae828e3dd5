/*
 * Describes a content type for JSON output, with camel-case names fixed by JsonProperty.
 * Properties starts as an empty list so callers can add to it without a null check, while the
 * other members start unset.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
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

        [JsonProperty("properties")] 
        public List<ContentTypePropertyMetadata> Properties { get; set; } = new List<ContentTypePropertyMetadata>();
    }
}
