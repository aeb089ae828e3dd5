/*
 * A document or job id; a string converts to it, and it prints and serializes as its value.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Query.Base.Api.Models
{
    [JsonConverter(typeof(IdJsonConverter))]
    public class Id
    {
        public Id(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator Id(string value) => value == null ? null : new Id(value);

        public override string ToString() => Value;

        private class IdJsonConverter : JsonConverter<Id>
        {
            public override Id Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetString();

            public override void Write(Utf8JsonWriter writer, Id value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
        }
    }
}
