/*
 * Argument checks of the client, and JSON to and from text through the shared settings.
 */
using Dalnonix.Query.Base.Internal.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dalnonix.Query.Base
{
    public static class ObjectExtensions
    {
        public static void ValidateNotNullArgument(this object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>A string must also be non-empty; other values only non-null.</summary>
        public static void ValidateNotNullOrEmptyArgument(this object value, string name)
        {
            value.ValidateNotNullArgument(name);
            if (value is string text && text.Length == 0)
            {
                throw new ArgumentException("Value cannot be empty.", name);
            }
        }

        /// <summary>The sequence must hold at least one item, and each must pass the check.</summary>
        public static void ValidateNotNullOrEmptyArguments<T>(this IEnumerable<T> values, string name, Func<T, bool> isValid)
        {
            values.ValidateNotNullArgument(name);
            if (!values.Any())
            {
                throw new ArgumentException("Value cannot be empty.", name);
            }

            if (values.Any(value => value == null || !isValid(value)))
            {
                throw new ArgumentException("An item is not valid.", name);
            }
        }

        public static string ToJson(this object value) => JsonSerializer.Serialize(value, value.GetType(), JsonSettings.Default());

        public static T ToObject<T>(this string json) => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, JsonSettings.Default());
    }
}
