/*
 * Builds Newtonsoft.Json serializer settings with fixed defaults: nesting is limited to 32 levels,
 * unknown members are ignored, no type-name metadata is used, dates become UTC and enums are
 * written as names. Each call returns a new instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Config
{
    internal class JsonNetSettings
    {
        private const int DefaultMaxDepth = 32;

        public static JsonSerializerSettings Default(Action<JsonSerializerSettings> configure = null)
        {
            var settings = new JsonSerializerSettings
            {
                MaxDepth = DefaultMaxDepth,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                TypeNameHandling = TypeNameHandling.None,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                ContractResolver = new DefaultContractResolver(),
                Converters = new List<JsonConverter>
                {
                    new StringEnumConverter()
                }
            };
            // The callback runs after the defaults are set, so it can override any of them; a null
            // callback leaves them unchanged.
            configure?.Invoke(settings);
            return settings;
        }
    }
}
