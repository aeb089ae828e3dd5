/*
 * Tells whether a sequence is null or holds no items.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Extensions.Internal;

internal static class EnumerableExtensions
{
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> values) => values == null || !values.Any();
}
