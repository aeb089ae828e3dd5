/*
 * Reads the stored hashes of documents into a map from document id to hash version, from either a
 * JSON object of id to hash or an array of documents with "_id" and "hashVersion".
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Query.Base.Serializer
{
    public class ContentHashesConverter : JsonConverter<IDictionary<string, string>>
    {
        public override IDictionary<string, string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Items are stored with the indexer, so a repeated key keeps its last value in either
            // input shape.
            var hashes = new Dictionary<string, string>();
            using var document = JsonDocument.ParseValue(ref reader);
            var root = document.RootElement;
            // A root that is neither object nor array, such as a string or number, gives an empty
            // map, not an error.
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in root.EnumerateObject())
                {
                    // A JSON null stays null and any other value becomes its text, so
                    // {"a":"h1","b":7} maps a to h1 and b to 7.
                    hashes[property.Name] = property.Value.ValueKind == JsonValueKind.Null ? null : property.Value.ToString();
                }
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in root.EnumerateArray())
                {
                    // Items without _id are skipped and a missing hashVersion maps to null; a
                    // non-string _id or hashVersion makes GetString throw.
                    if (item.TryGetProperty("_id", out var id))
                    {
                        hashes[id.GetString()!] = item.TryGetProperty("hashVersion", out var hash) ? hash.GetString() : null;
                    }
                }
            }

            return hashes;
        }

        /// <summary>
        /// Always writes the object shape, so a map read from the array shape comes back as {id:
        /// hash}, with null hashes written as JSON null.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, IDictionary<string, string> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (var pair in value)
            {
                writer.WriteString(pair.Key, pair.Value);
            }

            writer.WriteEndObject();
        }
    }
}
