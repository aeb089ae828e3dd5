/*
 * Adds each item of a sequence to a ConcurrentBag one at a time, because ConcurrentBag has no
 * AddRange.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal
{
    public static class ListExtension
    {
        public static void AddRange<T>(this ConcurrentBag<T> current, IEnumerable<T> toAdd)
        {
            foreach (var item in toAdd) current.Add(item);
        }
    }
}
