/*
 * Describes a property type as a named list of value fields for System.Text.Json, whose
 * JsonPropertyName attributes set the output names.
 */
using System.Collections.Generic;

using System.Text.Json.Serialization;

namespace Dalnonix.Query.Synchronizer.Models
{
    public class PropertyTypeMetadata
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Starts empty so a type with no value fields serializes as [] and never needs a null
        /// check.
        /// </summary>
        [JsonPropertyName("properties")]
        public List<PropertyValueTypeMetadata> Properties { get; set; } = new List<PropertyValueTypeMetadata>();
    }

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
