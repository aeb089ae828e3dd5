/*
 * Builds fresh JsonSerializerOptions on each call, with relaxed escaping and a
 * JsonStringEnumMemberConverter. The optional callback runs last, so it can override either, and
 * callers may change the returned instance freely.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Query.Base.Internal.Helpers
{
    internal class JsonSettings
    {
        public static JsonSerializerOptions Default(Action<JsonSerializerOptions> configure = null)
        {
            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            options.Converters.Add(new JsonStringEnumMemberConverter());

            configure?.Invoke(options);

            return options;
        }
    }
}
