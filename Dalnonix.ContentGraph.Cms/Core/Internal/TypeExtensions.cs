/*
 * Classifies CLR types for content serialization and maps them to GraphQL type names.
 * IsSpecialType treats primitives, string, Guid, DateTime, Weekday, Url, enums and decimal as
 * scalars, unwrapping arrays, generics and PropertyModel wrappers first. GetPropertyDataTypeName
 * builds names such as [Int] on top of GetMappedTypeName. QueryOptions decide whether a null type
 * becomes String or throws. Other helpers create default instances, enumerate public instance
 * properties minus exclusions, list base types and build single-element lists.
 */
using System.Reflection;

using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;

using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Core;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

public static class TypeExtensions
{
    internal static Type WithoutGenericNorArray(this Type type)
    {
        // Unwraps generics and arrays until neither applies, following only the first type
        // argument of a generic, so List<int[]> becomes int.
        return type.IsGenericType ? type.WithoutGeneric().WithoutGenericNorArray() : (type.IsArray ? type.WithoutArray().WithoutGenericNorArray() : type);
    }

    public static Type WithoutGeneric(this Type valueType)
    {
        // Follows the first argument repeatedly, so Dictionary<string,int> yields string, not the
        // value type.
        return valueType.IsGenericType ? valueType.GetGenericArguments()[0].WithoutGeneric() : valueType;
    }

    internal static Type WithoutArray(this Type type)
    {
        // Jagged arrays unwrap level by level, so int[][] gives int.
        return type.IsArray ? type.GetElementType().WithoutArray() : type;
    }

    public static bool IsSpecialType(this Type valueType)
    {
        // A PropertyModel wrapper is replaced by its value type. A wrapper that resolves to null,
        // like a null input or object, counts as not special.
        valueType = valueType?.ResolveOriginalTypeFromIPropertyModel();
        if (valueType == null || valueType == typeof(object))
        {
            return false;
        }

        if (valueType.IsArray)
        {
            return valueType.WithoutArray().IsSpecialType();
        }

        // For string-keyed dictionaries the value type is checked, for other generics the first
        // argument. So int? is simple while List<ContentReference> is special.
        return valueType.IsGenericType
            ? (valueType.IsSupportedDictionary() ? valueType.GetGenericArguments()[1].IsSpecialType() : valueType.GetGenericArguments()[0].IsSpecialType())
            : !valueType.IsPrimitive && typeof(string) != valueType && typeof(Guid) != valueType && typeof(DateTime) != valueType && typeof(Weekday) != valueType && typeof(Url) != valueType && !valueType.IsEnum && typeof(decimal) != valueType;
    }

    public static bool IsEpiserverType(this Type type)
    {
        return type?.IsAssignableTo(typeof(PropertyData)) ?? false;
    }

    internal static bool IsSupportedDictionary(this Type valueType)
    {
        // The generic definition is tested against IDictionary<,> and Dictionary<,>, and a match
        // counts only with string keys, so Dictionary<int,X> returns false.
        if (valueType is { IsGenericType: true } && (valueType.GetGenericTypeDefinition().IsAssignableFrom(typeof(IDictionary<,>)) || valueType.GetGenericTypeDefinition().IsAssignableFrom(typeof(Dictionary<,>))))
        {
            return valueType.GetGenericArguments()[0] == typeof(string);
        }

        return false;
    }

    public static bool IsCDPropertyModel(this Type propertyType)
    {
        return propertyType?.IsAssignableTo(typeof(IPropertyModel)) ?? false;
    }

    public static Type? ResolveOriginalTypeFromIPropertyModel(this Type? valueType)
    {
        if (!valueType.IsCDPropertyModel())
        {
            return valueType;
        }
        // At most one non-interface parent generic type may be named like PropertyModel<,>
        // (compared case-insensitively); if several match, SingleOrDefault throws.
        IEnumerable<Type>? source = valueType?.GetParentGenericTypes().Where((Type t) => !t.IsInterface);
        Type? type = ((source != null) ? source.SingleOrDefault((Type t) => string.Equals(t.Name, typeof(PropertyModel<,>).Name, StringComparison.OrdinalIgnoreCase)) : null);
        // The first generic argument is the wrapped value type; when nothing matches, the result
        // is null.
        return type?.GetGenericArguments()[0];
    }

    public static bool IsSimpleType(this Type valueType)
    {
        // Being the negation of IsSpecialType, a null type counts as simple.
        return !valueType.IsSpecialType();
    }

    public static string GetPropertyDataTypeName(this Type? valueType, QueryOptions queryOptions)
    {
        // When FailContentTypeSerializationAtPropertyTypeIssue is off, a null type is named String
        // instead of throwing.
        bool fallBackToString = !queryOptions.FailContentTypeSerializationAtPropertyTypeIssue;
        valueType = valueType?.ResolveOriginalTypeFromIPropertyModel();
        if (valueType == null)
        {
            if (fallBackToString)
            {
                return "String";
            }

            throw new PropertyDataTypeNullException("Property value type can't be null");
        }

        if (valueType.IsArray)
        {
            Type elementType = valueType.GetElementType();
            // Each array rank adds a bracket pair, so int[][] becomes [[Int]].
            return $"[{elementType.GetPropertyDataTypeName(queryOptions)}]";
        }

        if (valueType.IsGenericType)
        {
            Type type = valueType.GetGenericArguments()[0];
            // Nullable<T> adds no brackets: int? maps to Int.
            if (valueType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return type.GetPropertyDataTypeName(queryOptions);
            }

            // Any other generic is named as a list of its first argument. If that argument derives
            // from PropertyModel<,>, its wrapped value type is named instead.
            Type? propertyModelGenericValueType = GetPropertyModelGenericValueType(type);
            if (propertyModelGenericValueType != null)
            {
                return "[" + propertyModelGenericValueType.GetPropertyDataTypeName(queryOptions) + "]";
            }

            string? typeName = type.GetMappedTypeName(queryOptions);
            // The element goes through GetMappedTypeName only, without recursion, and unmapped
            // elements use their CLR Name, so List<ContentReference> gives [ContentReference].
            typeName = string.IsNullOrEmpty(typeName) ? type.Name : typeName;
            return "[" + typeName + "]";
        }

        string? mappedTypeName = valueType.GetMappedTypeName(queryOptions);
        return string.IsNullOrEmpty(mappedTypeName) ? valueType.Name : mappedTypeName;
    }

    public static string GetPropertyDataTypeNameWithoutBracket(this Type? valueType, QueryOptions options)
    {
        string propertyDataTypeName = valueType.GetPropertyDataTypeName(options);
        // Removes every bracket, so [[Int]] becomes Int. The new string's length is the original
        // minus the bracket count, which the loop fills exactly.
        int bracketCount = propertyDataTypeName.Count((char c) => c == '[' || c == ']');

        var result = bracketCount == 0 ? propertyDataTypeName : string.Create(
        propertyDataTypeName.Length - bracketCount,
        propertyDataTypeName, static (Span<char> span, string src) =>
        {
            int length = 0;
            for (int i = 0; i < src.Length; i++)
            {
                if (src[i] != '[' && src[i] != ']')
                {
                    span[length++] = src[i];
                }
            }
        });

        return result;
    }

    private static Type? GetPropertyModelGenericValueType(Type extendType)
    {
        // Climbs the base-type chain and gives up at object or a null base.
        while (extendType != null && extendType != typeof(object))
        {
            if (extendType.IsGenericType && extendType.GetGenericTypeDefinition() == typeof(PropertyModel<,>))
            {
                return extendType.GetGenericArguments()[0];
            }

            extendType = extendType.BaseType;
        }

        return null;
    }

    public static object? CreateInstance(this Type type)
    {
        // Generic collections give null. Other generics such as Nullable<int> are replaced by
        // their first argument, so int? yields 0.
        if (type.IsGenericType)
        {
            if (type.IsIEnumerable())
            {
                return null;
            }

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

        if (typeof(Weekday).IsAssignableFrom(type))
        {
            return Weekday.Sunday;
        }

        // Any other type gets Activator's default construction; any failure, such as a missing
        // parameterless constructor, returns null instead of throwing.
        try
        {
            return Activator.CreateInstance(type);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void ForEachProperty(this Type valueType, Action<PropertyInfo> propertyInfoAction, IEnumerable<string>? excludeProperties = null)
    {
        foreach (PropertyInfo item in valueType.GetProperties(excludeProperties))
        {
            // Exceptions from the action are swallowed per property, so one failing property does
            // not stop the rest.
            try
            {
                propertyInfoAction(item);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Gets all properties that can be read / write
    /// </summary>
    public static IEnumerable<PropertyInfo> GetProperties(this Type valueType, IEnumerable<string>? excludeProperties = null)
    {
        PropertyInfo[] properties = valueType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.SetProperty);
        foreach (PropertyInfo propertyInfo in properties)
        {
            // Exclusions match names case-insensitively; a null list excludes nothing.
            if (!(propertyInfo == null) && excludeProperties?.Contains(propertyInfo.Name, StringComparer.OrdinalIgnoreCase) != true)
            {
                yield return propertyInfo;
            }
        }
    }

    private static string? GetMappedTypeName(this Type? valueType, QueryOptions queryOptions)
    {
        bool fallBackToString = !queryOptions.FailContentTypeSerializationAtPropertyTypeIssue;
        if (valueType == null)
        {
            if (fallBackToString)
            {
                return "String";
            }

            throw new PropertyDataTypeNullException("Property value type can't be null");
        }

        // Checks run in order and the first match wins. The empty string at the end marks an
        // unmapped type, which callers replace with the CLR name.
        if (typeof(bool).IsAssignableFrom(valueType))
        {
            // Boolean versus Bool, and below DateTime versus Date, follow the QueryOptions flags.
            return queryOptions.UseBooleanGQLType ? "Boolean" : "Bool";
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
            return queryOptions.UseDateTimeGQLType ? "DateTime" : "Date";
        }

        if (typeof(Guid).IsAssignableFrom(valueType))
        {
            return "String";
        }

        if (typeof(Weekday).IsAssignableFrom(valueType))
        {
            return "String";
        }

        if (typeof(byte).IsAssignableFrom(valueType))
        {
            return "Int";
        }

        if (typeof(Url).IsAssignableFrom(valueType))
        {
            return "String";
        }

        // Enums are named Int whatever their underlying type.
        if (valueType.IsEnum)
        {
            return "Int";
        }

        return string.Empty;
    }

    public static bool IsIEnumerable(this Type type)
    {
        if (type == null)
        {
            return false;
        }

        // The non-generic IEnumerable check matches most collections and also string, so string
        // counts as enumerable.
        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
        {
            return true;
        }

        Type[] interfaces = type.GetInterfaces();
        foreach (Type item in interfaces)
        {
            if (item.GetTypeInfo().IsGenericType && typeof(IEnumerable<>) == item.GetGenericTypeDefinition())
            {
                return true;
            }
        }

        return false;
    }

    internal static IEnumerable<Type> GetBaseTypes(this Type type)
    {
        // A null type yields an empty sequence rather than throwing.
        if (type == null)
        {
            return Array.Empty<Type>();
        }

        var list = new List<Type>();
        Type? baseType = type.BaseType;
        // Collects ancestors nearest first, excluding the type itself; for a class the last entry
        // is object, and interfaces yield none.
        while (baseType != null && baseType != type)
        {
            list.Add(baseType);
            type = baseType;
            baseType = baseType.BaseType;
        }

        return list;
    }

    internal static System.Collections.IList? CreateIList(this Type elementType, object? firstElement)
    {
        // Builds a List<elementType> and adds firstElement even when it is null. Adding null to a
        // value-type list, or a value of another type, makes Add throw.
        var list = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType)) as System.Collections.IList;
        list?.Add(firstElement);
        return list;
    }
}
