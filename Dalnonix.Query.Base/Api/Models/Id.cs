/*
 * A document or job id; a string or GUID converts to it, it converts to its string, and it prints and serializes as its value.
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

        public static implicit operator Id(Guid value) => new Id(value.ToString());

        public static implicit operator string(Id id) => id?.Value;

        public override string ToString() => Value;

        private class IdJsonConverter : JsonConverter<Id>
        {
            public override Id Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetString();

            public override void Write(Utf8JsonWriter writer, Id value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
        }
    }
}
