/*
 * Describes one value field of a property type, giving its name, type and searchable flag,
 * serialized by System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class PropertyValueTypeMetadata
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("searchable")]
        public bool Searchable { get; set; }
    }
}
