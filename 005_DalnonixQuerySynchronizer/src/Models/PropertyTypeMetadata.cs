/*
 * Names a property type and its value fields, serialized with System.Text.Json names; Properties
 * starts empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalnonix.Query.Synchronizer.Models
{
    public class PropertyTypeMetadata
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("properties")]
        public List<PropertyValueTypeMetadata> Properties { get; set; } = new List<PropertyValueTypeMetadata>();
    }
}
