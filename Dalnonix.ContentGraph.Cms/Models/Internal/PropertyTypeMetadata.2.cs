/*
 * Names a property type and lists its value properties, with attributes for both Newtonsoft.Json
 * and System.Text.Json so either serializer uses the same lowercase names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class PropertyTypeMetadata
    {
        [JsonProperty("name")] [JsonPropertyName("name")] public string Name { get; set; }

        [JsonProperty("properties")]
        [JsonPropertyName("properties")]
        public List<PropertyValueTypeMetadata> Properties { get; set; } = new List<PropertyValueTypeMetadata>();
    }
}
