/*
 * Holds one content type's metadata for JSON serialization through Newtonsoft property names,
 * including its base, content type tags and list of property definitions.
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

        [JsonProperty("contentType")]
        public IEnumerable<string> ContentType { get; set; }

        /// <summary>
        /// Starts as an empty list so properties can be added without a null check, while
        /// ContentType has no default and stays null until set.
        /// </summary>
        [JsonProperty("properties")]
        public List<ContentTypePropertyMetadata> Properties { get; set; } = new List<ContentTypePropertyMetadata>();
    }
}
