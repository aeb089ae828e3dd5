/*
 * Decides whether a type is excluded by matching it against a list of types, including open
 * generic definitions, and caches each answer per type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class BlockContent
    {
        /// <summary>
        /// Answers are cached per type, so items added to Types later do not change results that
        /// are already cached.
        /// </summary>
        private readonly ConcurrentDictionary<Type, bool> _typesCache = new();

        public ICollection<Type> Types { get; } =
#pragma warning disable CA1825
            new List<Type>() { typeof(IDictionary<string, string>).GetGenericTypeDefinition() };
#pragma warning restore CA1825

        public bool IsTypeExcluded(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            return _typesCache.GetOrAdd(type, CreateCacheEntry);
        }

        private bool CreateCacheEntry(Type type)
        {
            // Matches generic interfaces by their definition: Dictionary<string,int> implements
            // IDictionary<string,int>, whose definition IDictionary<,> is listed, so it is
            // excluded.
            if (type.GetInterfaces().Where(t => t.IsGenericType).Select(t => t.GetGenericTypeDefinition()).Any(Types.Contains))
            {
                return true;
            }

            if (type.IsGenericType && Types.Contains(type.GetGenericTypeDefinition()))
            {
                return true;
            }

            // Listed non-generic types match any type assignable to them.
            return Types.Any(type.IsAssignableTo);
        }
    }
}
