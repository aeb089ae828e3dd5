/*
 * Collection helpers: one adds each element of a sequence to a concurrent bag in enumeration
 * order, the other appends a value unless it is null.
 */
using System.Collections.Concurrent;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

public static class ListExtension
{
    public static void AddRange<T>(this ConcurrentBag<T> current, IEnumerable<T> toAdd)
    {
        foreach (var element in toAdd)
        {
            current.Add(element);
        }
    }

    internal static void AddIfNotNull<T>(this List<T> list, T value)
    {
        if (value == null)
        {
            return;
        }

        list.Add(value);
    }
}
