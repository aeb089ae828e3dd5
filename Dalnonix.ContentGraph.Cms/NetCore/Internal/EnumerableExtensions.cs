/*
 * Returns the sequence itself when it already implements IList, otherwise copies it into a new
 * List; null throws ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal;

internal static class EnumerableExtensions
{
    public static IList<T> AsList<T>(this IEnumerable<T> enumerable)
    {
        if (enumerable == null)
            throw new ArgumentNullException(nameof(enumerable));

        return enumerable is IList<T> list ? list : enumerable.ToList();
    }
}
