/*
 * Describes one value property by name, type, searchability and an optional index flag, with the
 * same JSON names under either serializer.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class PropertyValueTypeMetadata : object
    {
        [JsonProperty("name")] [JsonPropertyName("name")] public string Name { get; set; }

        [JsonProperty("type")] [JsonPropertyName("type")] public string Type { get; set; }

        [JsonProperty("searchable")] [JsonPropertyName("searchable")] public bool Searchable { get; set; }

        /// <summary>
        /// Nullable, so an unset flag stays distinct from false.
        /// </summary>
        [JsonProperty("index")] [JsonPropertyName("index")] public bool? Index { get; set; }
    }
}
