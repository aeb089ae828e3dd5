/*
 * Builds Newtonsoft.Json settings with a depth limit of 32, UTC dates, no type names, ignored
 * unknown members and enums written as strings, after which an optional callback can adjust the
 * new instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;

namespace Dalnonix.Query.Synchronizer.Config
{
    class JsonNetSettings
    {
        const int DefaultMaxDepth = 32;

        public static JsonSerializerSettings Default(Action<JsonSerializerSettings> configure = null)
        {
            var c = new JsonSerializerSettings
            {
                MaxDepth = DefaultMaxDepth,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                TypeNameHandling = TypeNameHandling.None,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                ContractResolver = new DefaultContractResolver(),
                Converters = { new StringEnumConverter() }
            };

            if (configure != null)
            {
                // The callback runs after the defaults are set, so anything it assigns overrides
                // them.
                configure(c);
            }

            return c;
        }
    }
}
