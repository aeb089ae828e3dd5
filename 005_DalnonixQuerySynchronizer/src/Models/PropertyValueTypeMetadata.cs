using System.Text.Json.Serialization;

namespace Dalnonix.Query.Synchronizer.Models
{
    /// <summary>
    /// One typed field of a property type, serialized with System.Text.Json.
    /// </summary>
    public class PropertyValueTypeMetadata
    {
        /// <summary>
        /// for track display name  
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// track the name of type in graphql. 
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("searchable")]
        public bool Searchable { get; set; }
    }
}
