/*
 * Describes a named property type as a list of member properties that starts empty; the member
 * class adds nothing to the base property metadata shape or its JSON names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class PropertyTypeMetadata
    {
        [JsonProperty("name"), JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonProperty("properties"), JsonPropertyName("properties")]
        public List<PropertyValueTypeMetadata> Properties { get; set; } = new();
    }

    public class PropertyValueTypeMetadata : PropertyMetadata
    {
    }
}
