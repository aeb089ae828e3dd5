/*
 * Reflection helpers that classify CLR types, map them to simple schema type names such as Int,
 * Float, Bool, Date and String, create default values, and run an action over a type's public
 * properties. Generic types are judged only by their first type argument and arrays by their
 * element type. The name mapping falls back to the CLR type name when no simple name applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalnonix.Query.Synchronizer.Core
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Strips generic wrappers by repeatedly taking the first type argument, so
        /// List&lt;int?&gt; becomes int?, then int.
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
        /// True for complex types: anything not primitive, string, Guid or DateTime, after
        /// unwrapping arrays to their element type and generics to their first argument. Example:
        /// int[] gives false, List&lt;SomeClass&gt; true, null false; decimal is not primitive, so
        /// it gives true.
        /// </summary>
        public static bool IsSpecialType(this Type valueType)
        {
            if (valueType == null)
            {
                return false;
            }

            if (valueType.IsArray)
            {
                return IsSpecialType(valueType.GetElementType());
            }

            if (!valueType.IsGenericType)
            {
                return !valueType.IsPrimitive && typeof(string) != valueType && typeof(Guid) != valueType && typeof(DateTime) != valueType;
            }

            return IsSpecialType(valueType.GetGenericArguments()[0]);
        }

        /// <summary>
        /// Null maps to String, arrays and non-nullable generics to a bracketed element name,
        /// Nullable&lt;T&gt; to T's name, and anything else to its mapped or CLR name. Examples:
        /// int? gives Int, List&lt;string&gt; gives [String], DateTime[] gives [Date], long gives
        /// Int64.
        /// </summary>
        public static string GetPropertyDataTypeName(this Type valueType)
        {
            if (valueType == null)
            {
                return "String";
            }

            if (valueType.IsArray && !valueType.IsGenericType)
            {
                var singleType = valueType.GetElementType();
                var stringTypeName = MapTypeName(singleType);
                stringTypeName = !string.IsNullOrEmpty(stringTypeName) ? stringTypeName : singleType.Name;
                return "[" + stringTypeName + "]";
            }

            if (!valueType.IsGenericType)
            {
                var stringMapTypeName = MapTypeName(valueType);
                stringMapTypeName = !string.IsNullOrEmpty(stringMapTypeName) ? stringMapTypeName : valueType.Name;
                return stringMapTypeName ?? "";
            }

            // Only the first type argument is used, so a type with several arguments is named
            // after its first one.
            var genericType = valueType.GetGenericArguments()[0];

            if (valueType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return GetPropertyDataTypeName(genericType);
            }

            var typeName = MapTypeName(genericType);
            typeName = !string.IsNullOrEmpty(typeName) ? typeName : genericType.Name;
            return "[" + typeName + "]";
        }

        /// <summary>
        /// Returns a zero value for string, int, double and bool after replacing a generic type
        /// with its first argument, so List&lt;int&gt; yields 0, not a list. Other types go through
        /// Activator, which needs a value type or a public parameterless constructor.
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
                return 0d;
            }
            if (typeof(bool).IsAssignableFrom(type))
            {
                return false;
            }

            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Visits public instance properties, skipping names in the exclusion list compared
        /// case-insensitively; any exception from the action is caught and ignored, so the
        /// remaining properties are still visited.
        /// </summary>
        public static void ForEachProperty(this Type valueType, Action<PropertyInfo> propertyInfoAction, IEnumerable<string> excludeProperties = null)
        {
            var properties = valueType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty);

            foreach (var propertyInfo in properties)
            {
                if (propertyInfo == null || excludeProperties != null && excludeProperties.Contains(propertyInfo.Name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    propertyInfoAction(propertyInfo);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns an empty string for types without a simple name so callers fall back to the CLR
        /// name; decimal shares Float with double, and Guid maps to String.
        /// </summary>
        private static string MapTypeName(this Type valueType)
        {
            if (valueType == null)
            {
                return "String";
            }

            if (typeof(bool).IsAssignableFrom(valueType)) { return "Bool"; }
            if (typeof(double).IsAssignableFrom(valueType) || typeof(decimal).IsAssignableFrom(valueType)) { return "Float"; }
            if (typeof(int).IsAssignableFrom(valueType)) { return "Int"; }
            if (typeof(DateTime).IsAssignableFrom(valueType)) { return "Date"; }
            if (typeof(Guid).IsAssignableFrom(valueType)) { return "String"; }

            return string.Empty;
        }
    }
}
