/*
 * Reflection helpers that map .NET types to type names and default values. WithoutGeneric and
 * IsSpecialType unwrap generic arguments recursively. GetPropertyDataTypeName uses MapTypeName to
 * turn a type into a name such as "Int" or "[String]", and CreateInstance produces a default
 * value. ForEachProperty walks public instance properties and keeps going when one of them fails.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Core
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Follows the first generic argument until it reaches a non-generic type, so
        /// List&lt;int?&gt; becomes int. Dictionary&lt;string, Foo&gt; becomes string, because only
        /// the first argument is followed.
        /// </summary>
        public static Type WithoutGeneric(this Type valueType)
        {
            if (!valueType.IsGenericType)
            {
                return valueType;
            }

            return WithoutGeneric(valueType.GetGenericArguments()[0]);
        }

        /// <summary>
        /// Returns true for any type that is not a primitive, string, Guid or DateTime, so decimal
        /// and any class count as special; null gives false.
        /// </summary>
        public static bool IsSpecialType(this Type valueType)
        {
            if (valueType == null)
            {
                return false;
            }

            // If type has no type argument, check for primitive value or other data-type
            if (!valueType.IsGenericType)
            {
                return !(valueType.IsPrimitive || valueType == typeof(string) || valueType == typeof(Guid) ||
                         valueType == typeof(DateTime));
            }

            // special type: Dictionary<String, T>
            var genericArguments = valueType.GetGenericArguments();
            // For string-keyed dictionaries and KeyValuePair<string, T>, the value type decides,
            // so Dictionary<string, Foo> is special only when Foo is. Any other generic, such as
            // List<T>, Nullable<T> or Dictionary<int, T>, is judged by its first argument, so
            // Dictionary<int, Foo> is not special.
            if (genericArguments.Length == 2 && genericArguments[0] == typeof(string) &&
                (typeof(IDictionary<,>).MakeGenericType(genericArguments).IsAssignableFrom(valueType) ||
                 valueType.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)))
            {
                return IsSpecialType(valueType.GetGenericArguments()[1]);
            }

            return IsSpecialType(valueType.GetGenericArguments()[0]);
        }

        public static string GetPropertyDataTypeName(this Type valueType)
        {
            if (valueType == null)
            {
                return "String";
            }

            // A non-generic type gets its mapped name, or its CLR name when it has no mapping. For
            // example, int gives "Int", long gives "Int64" and string gives "String".
            if (!valueType.IsGenericType)
            {
                var typeName = MapTypeName(valueType);
                typeName = !string.IsNullOrEmpty(typeName) ? typeName : valueType.Name;
                return typeName ?? "";
            }

            // Nullable<T> is unwrapped, and any other generic becomes its first argument in
            // brackets. For example, List<int> gives "[Int]", while List<Guid> and
            // Dictionary<string, Foo> both give "[String]".
            var itemType = valueType.GetGenericArguments()[0];

            // data-type: Nullable<T>
            if (valueType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return itemType.GetPropertyDataTypeName();
            }

            // data-type Enumerable<T>
            var genericName = MapTypeName(itemType);
            genericName = !string.IsNullOrEmpty(genericName) ? genericName : itemType.Name;
            return string.Format("[{0}]", genericName);
        }

        /// <summary>
        /// Unwraps only one generic level and uses only its first argument, so int? gives 0 and
        /// List&lt;string&gt; gives an empty string rather than a list. Any type other than string,
        /// int, double or bool goes to Activator.CreateInstance, which needs a public parameterless
        /// constructor for reference types.
        /// </summary>
        public static object CreateInstance(this Type type)
        {
            if (type.IsGenericType)
            {
                type = type.GetGenericArguments()[0];
            }

            if (typeof(string).IsAssignableFrom(type))
            {
                return string.Empty;
            }

            if (typeof(int).IsAssignableFrom(type))
            {
                return 0;
            }

            if (typeof(double).IsAssignableFrom(type))
            {
                return 0.0;
            }

            if (typeof(bool).IsAssignableFrom(type))
            {
                return false;
            }

            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Skips property names listed in excludeProperties, ignoring case. An exception thrown by
        /// the action for one property is swallowed, so the remaining properties are still visited.
        /// </summary>
        public static void ForEachProperty(this Type valueType, Action<PropertyInfo> propertyInfoAction,
            IEnumerable<string> excludeProperties = null)
        {
            foreach (var property in valueType.GetProperties(BindingFlags.Public | BindingFlags.Instance |
                                                             BindingFlags.GetProperty | BindingFlags.SetProperty))
            {
                if (property == null)
                {
                    continue;
                }

                if (excludeProperties != null && excludeProperties.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    propertyInfoAction(property);
                }
                catch
                {
                    // continue on exception
                }
            }
        }

        /// <summary>
        /// Returns an empty string for unknown types so that callers fall back to the CLR name.
        /// Guid maps to "String" and both double and decimal map to "Float", while float and long
        /// have no mapping.
        /// </summary>
        private static string MapTypeName(this Type valueType)
        {
            if (valueType == null)
            {
                return "String";
            }

            if (typeof(bool).IsAssignableFrom(valueType))
            {
                return "Bool";
            }

            if (typeof(double).IsAssignableFrom(valueType) || typeof(decimal).IsAssignableFrom(valueType))
            {
                return "Float";
            }

            if (typeof(int).IsAssignableFrom(valueType))
            {
                return "Int";
            }

            if (typeof(DateTime).IsAssignableFrom(valueType))
            {
                return "Date";
            }

            if (typeof(Guid).IsAssignableFrom(valueType))
            {
                return "String";
            }

            return string.Empty;
        }
    }
}
