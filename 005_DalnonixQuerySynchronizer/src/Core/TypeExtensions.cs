/*
 * Reflection helpers that describe C# types in GraphQL terms. Generic types are reduced to their
 * first type argument. Nullable<T> is treated as T, while other generics such as List<T> become a
 * list of T. The helpers classify a type as simple or special, produce a GraphQL type name, create
 * default values, and walk a type's public instance properties. That walk skips excluded names and
 * swallows failures for each property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalnonix.Query.Synchronizer.Core
{
    /// <summary>
    /// Contains type extension methods
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Extract sub class type from generic
        /// </summary>
        public static Type WithoutGeneric(this Type valueType)
        {
            if (!valueType.IsGenericType)
            {
                return valueType;
            }

            // Recursion follows first type arguments until a non-generic type remains; for
            // example, List<Nullable<int>> gives int.
            return WithoutGeneric(valueType.GetGenericArguments()[0]);
        }

        /// <summary>
        /// Determine this type if complex or simple type
        /// </summary>
        public static bool IsSpecialType(this Type valueType)
        {
            if (valueType == null)
            {
                return false;
            }

            if (!valueType.IsGenericType)
            {
                // Primitives such as int, bool and double count as simple, as do string, Guid and
                // DateTime. Anything else counts as special, including decimal and user classes.
                return !valueType.IsPrimitive && typeof(string) != valueType && typeof(Guid) != valueType && typeof(DateTime) != valueType;
            }

            // Only the first type argument decides, so List<int> is simple while List<MyClass> is
            // special.
            return IsSpecialType(valueType.GetGenericArguments()[0]);
        }

        /// <summary>
        /// Get Graph QL property data type name
        /// </summary>
        public static string GetPropertyDataTypeName(this Type valueType)
        {
            if (valueType == null)
            {
                return "String";
            }

            if (!valueType.IsGenericType)
            {
                string name = valueType.MapTypeName();
                // A mapped name wins; an unmapped type falls back to its CLR name. For example,
                // string gives "String" because MapTypeName has no entry for it.
                name = !string.IsNullOrEmpty(name) ? name : valueType.Name;
                return name ?? "";
            }

            Type subType = valueType.GetGenericArguments()[0];
            if (valueType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                // Nullability is dropped, so int? yields "Int", the same as int.
                return GetPropertyDataTypeName(subType);
            }
            else
            {
                string name = subType.MapTypeName();
                name = !string.IsNullOrEmpty(name) ? name : subType.Name;
                // Other generics become list types built from their first argument. List<int>
                // gives "[Int]" and List<string> gives "[String]". For Dictionary<string, int>
                // only the key type is used, which also gives "[String]".
                return $"[{name}]";
            }
        }

        /// <summary>
        /// Create a new instance of this type
        /// </summary>
        /// <returns>New instance</returns>
        public static object CreateInstance(this Type type)
        {
            if (type.IsGenericType)
            {
                // Only the first type argument is kept, so List<Foo> produces a new Foo rather
                // than a list, and int? produces 0.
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

            // Any other type needs a public parameterless constructor, or Activator.CreateInstance
            // throws.
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Foreach for type properties without any boxing.
        /// The specified action will the property info to perform
        /// </summary>
        public static void ForEachProperty(this Type valueType, Action<PropertyInfo> propertyInfoAction, IEnumerable<string>? excludeProperties = null)
        {
            foreach (var propertyInfo in valueType.GetProperties(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.SetProperty))
            {
                if (propertyInfo == null)
                {
                    continue;
                }

                // Exclusions are matched case-insensitively, so "title" also skips a property
                // named Title.
                if (excludeProperties != null && excludeProperties.Contains(propertyInfo.Name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // An exception thrown by the action for one property is discarded, so the
                // remaining properties are still visited.
                try
                {
                    propertyInfoAction(propertyInfo);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Convert C# type to Graph QL property type name
        /// </summary>
        private static string MapTypeName(this Type valueType)
        {
            if (valueType == null)
            {
                return "String";
            }

            // All the types checked here are structs, so IsAssignableFrom matches only the exact
            // type; int is not reported as Float, for example. An empty result tells the callers
            // to fall back to the CLR name.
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
