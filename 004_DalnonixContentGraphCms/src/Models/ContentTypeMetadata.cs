using Newtonsoft.Json;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Models
{
    /// <summary>
    /// The CMS team does not provide a compatible serializable type model for content
    /// types.  So we have emulated it here.
    /// </summary>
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
