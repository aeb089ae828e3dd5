/*
 * Base description of a property as sent to the index: its name, its type, and the index and
 * searchable flags.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    [DebuggerDisplay("{Name}_{Type}")]
    public class PropertyMetadata
    {
        [JsonProperty("name"), JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonProperty("type"), JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>
        /// Indexing is on unless a caller turns it off.
        /// </summary>
        [JsonProperty("index"), JsonPropertyName("index")]
        public bool Index { get; set; } = true;

        [JsonProperty("searchable"), JsonPropertyName("searchable")]
        public bool Searchable { get; set; }

        /// <summary>
        /// Ignored by both serializers, so Required lives only in memory.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool Required { get; set; }
    }
}
