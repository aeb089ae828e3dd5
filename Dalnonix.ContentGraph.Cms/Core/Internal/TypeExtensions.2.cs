/*
 * Reflection helpers classify CLR types for the content graph schema. Property model wrappers are
 * first unwrapped to their underlying value type through ResolveOriginalTypeFromIPropertyModel.
 * IsSpecialType and IsSimpleType then decide between complex and scalar. GetPropertyDataTypeName
 * maps the type to a schema name such as "Int" or "[Foo]", using GetMappedTypeName and falling
 * back to the CLR name. CreateInstance builds default values, and GetProperties and
 * ForEachProperty enumerate public instance properties, excluding names without regard to case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Resolve primary type from Nullable generic or IPropertyModel generic
        /// </summary>
        /// <param name="valueType"></param>
        /// <returns></returns>
        public static Type WithoutGeneric(this Type valueType)
        {
            // Recurses on the first generic argument only, stopping at a non-generic type, so
            // List<int?> gives int and Dictionary<string,int> gives string.
            if (!valueType.IsGenericType) return valueType;
            return WithoutGeneric(valueType.GetGenericArguments()[0]);
        }

        /// <summary>
        /// Check if input type is a complextype or if it resolves to a complextype inside an Enumerable.
        /// int or string etc.. will be false but Foo or <IEnumerable<Bar> will be true
        /// </summary>
        /// <param name="valueType"></param>
        /// <returns></returns>
        public static bool IsSpecialType(this Type valueType)
        {
            // Property models are unwrapped first; a model with no matching PropertyModel base
            // resolves to null and counts as not special.
            valueType = ResolveOriginalTypeFromIPropertyModel(valueType);
            if (valueType == null) return false;
            if (valueType == typeof(object)) return false;
            // Non-generic types are special unless primitive, string, Guid or DateTime, so Foo
            // gives true and int gives false; decimal is not primitive and so gives true.
            if (!valueType.IsGenericType) return !valueType.IsPrimitive && valueType != typeof(string) && valueType != typeof(Guid) && valueType != typeof(DateTime);

            // For string-keyed dictionaries the value type decides; for any other generic the
            // first argument decides, so List<Foo> is true and int? is false.
            if (IsSupportedDictionary(valueType))
                return IsSpecialType(valueType.GetGenericArguments()[1]);

            return IsSpecialType(valueType.GetGenericArguments()[0]);
        }

        public static bool IsEpiserverType(this Type type)
        {
            // A null type yields false instead of throwing.
            return type?.IsAssignableTo(typeof(PropertyData)) ?? false;
        }
        
        public static bool IsIEnumerable(this Type type)
        {
            if (type == null)
            {
                return false;
            }

            // The non-generic IEnumerable check already matches strings, arrays and most
            // collections; the interface loop catches types that expose only IEnumerable<T>.
            if (typeof(IEnumerable).IsAssignableFrom(type))
                return true;

            foreach (var intType in type.GetInterfaces())
            {
                if (intType.GetTypeInfo().IsGenericType
                    && typeof(IEnumerable<>) == intType.GetGenericTypeDefinition())
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsSupportedDictionary(this Type valueType)
        {
            if (valueType == null || !valueType.IsGenericType)
                return false;

            // Only generics whose first argument is string pass, and the definition test compares
            // open generic definitions against IDictionary<,> and Dictionary<,>.
            return (valueType.GetGenericTypeDefinition().IsAssignableFrom(typeof(IDictionary<,>)) ||
                    valueType.GetGenericTypeDefinition().IsAssignableFrom(typeof(Dictionary<,>))) &&
                   valueType.GetGenericArguments()[0] == typeof(string);
        }

        public static bool IsCDPropertyModel(this Type propertyType)
        {
            return propertyType != null && propertyType.IsAssignableTo(typeof(IPropertyModel));
        }

        public static Type ResolveOriginalTypeFromIPropertyModel(this Type valueType)
        {
            if (!valueType.IsCDPropertyModel())
                return valueType;

            // Searches the non-interface ancestors for one whose name matches PropertyModel's
            // generic name, ignoring case, and returns its first argument; no match gives null,
            // and more than one match makes SingleOrDefault throw.
            return valueType.GetParentGenericTypes().Where(t => !t.IsInterface)
                .SingleOrDefault(t => string.Equals(t.Name, typeof(PropertyModel<,>).Name,
                    StringComparison.OrdinalIgnoreCase))?.GetGenericArguments()[0];
        }

        /// <summary>
        /// Check if input type is a simpletype ( bool, string, int, double etc.. )
        /// Complextypes and <IEnumerable<Foo> will be false
        /// </summary>
        /// <param name="valueType"></param>
        /// <returns></returns>
        public static bool IsSimpleType(this Type valueType)
        {
            // Anything IsSpecialType rejects counts as simple, including object and models that
            // resolve to null.
            return !valueType.IsSpecialType();
        }

        public static string GetPropertyDataTypeName(this Type valueType)
        {
            valueType = ResolveOriginalTypeFromIPropertyModel(valueType);

            // Property models that cannot be resolved map to "String".
            if (valueType == null)
                return "String";

            if (!valueType.IsGenericType)
            {
                var mappedName = valueType.GetMappedTypeName();
                // Unmapped types fall back to the CLR name, so long gives "Int64".
                mappedName = !string.IsNullOrEmpty(mappedName) ? mappedName : valueType.Name;
                return mappedName ?? string.Empty;
            }

            var genericType = valueType.GetGenericArguments()[0];

            // Nullable is unwrapped without brackets, so int? maps to "Int".
            if (valueType.GetGenericTypeDefinition() == typeof(Nullable<>))
                return genericType.GetPropertyDataTypeName();
            
            // Any other generic is named as a list of its first argument; an element that derives
            // from PropertyModel is named by that base's value type, so an element deriving from
            // PropertyModel<int, X> gives "[Int]".
            var propertyModelGenericValueType = GetPropertyModelGenericValueType(genericType);

            if (propertyModelGenericValueType != null)
                return "[" + propertyModelGenericValueType.GetPropertyDataTypeName() + "]";

            var subTypeName = genericType.GetMappedTypeName();
            subTypeName = !string.IsNullOrEmpty(subTypeName) ? subTypeName : genericType.Name;

            // Otherwise the element takes its mapped name or its CLR name in brackets, so
            // List<string> gives "[String]" and List<Foo> gives "[Foo]".
            return "[" + subTypeName + "]";
        }

        public static string GetPropertyDataTypeNameWithoutBracket(this Type valueType)
        {
            // Strips the list brackets, so "[Int]" becomes "Int".
            return valueType.GetPropertyDataTypeName().Replace("[", "").Replace("]", "");
        }

        private static Type GetPropertyModelGenericValueType(Type extendType)
        {
            // Walks the base-class chain up to object and returns the first argument of the first
            // closed PropertyModel<,> found, or null if there is none.
            for (; extendType != null && extendType != typeof(object); extendType = extendType.BaseType)
            {
                if (!extendType.IsGenericType || extendType.GetGenericTypeDefinition() != typeof(PropertyModel<,>))
                    continue;

                return extendType.GetGenericArguments()[0];
            }

            return null;
        }

        public static object CreateInstance(this Type type)
        {
            // A generic type is replaced by its first argument, so int? yields 0 and List<Foo>
            // yields a new Foo rather than a list.
            if (type.IsGenericType)
                type = type.GetGenericArguments()[0];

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

            // Types without a usable parameterless constructor, or whose constructor throws,
            // produce null.
            try
            {
                return Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void ForEachProperty(this Type valueType, Action<PropertyInfo> propertyInfoAction, IEnumerable<string> excludeProperties = null)
        {
            foreach (var prop in valueType.GetProperties(excludeProperties))
            {
                // Exceptions from the action are swallowed for each property, so one failing
                // property does not stop the rest.
                try
                {
                    propertyInfoAction.Invoke(prop);
                }
                catch
                {
                }
            }
        }

        public static IEnumerable<PropertyInfo> GetProperties(this Type valueType, IEnumerable<string> excludeProperties = null)
        {
            // Results are yielded lazily; excluded names are matched ignoring case, and a null
            // exclusion list keeps every property.
            var props = valueType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty);
            foreach (var prop in props)
            {
                if (prop == null)
                    continue;

                if (excludeProperties?.Contains(prop.Name, StringComparer.OrdinalIgnoreCase) is true)
                    continue;

                yield return prop;
            }
        }

        /// <summary>
        /// An empty result means unmapped, and callers then fall back to the CLR name; null maps to
        /// "String", double and decimal to "Float", and Guid to "String".
        /// </summary>
        private static string GetMappedTypeName(this Type valueType)
        {
            if (valueType is null)
            {
                return "String";
            }

            if (typeof(bool).IsAssignableFrom(valueType))
            {
                return "Bool";
            }

            if (typeof(double).IsAssignableFrom(valueType)
                || typeof(decimal).IsAssignableFrom(valueType))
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
