/*
 * Describes a property type and its value fields for System.Text.Json, which reads these
 * attributes. Properties starts as an empty list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class PropertyTypeMetadata
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("properties")]
        public List<PropertyValueTypeMetadata> Properties { get; set; } = new List<PropertyValueTypeMetadata>();
    }
}
