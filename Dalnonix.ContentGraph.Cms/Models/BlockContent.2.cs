/*
 * Decides whether a type is excluded by checking it against a list of types. The list starts with
 * the open IDictionary<,> definition, and each answer is cached per type in a thread-safe
 * dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Models
{
    public class BlockContent
    {
        /// <summary>
        /// Gets the types that will be excluded from a query
        /// </summary>
        public ICollection<Type> Types { get; } = new List<Type> { typeof(IDictionary<,>).GetGenericTypeDefinition() };

        public bool IsTypeExcluded(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            // The answer is cached on the first check, so types added to Types afterwards do not
            // change the result for a type already checked.
            return _typesCache.GetOrAdd(type, CreateCacheEntry);
        }

        private readonly ConcurrentDictionary<Type, bool> _typesCache = new ConcurrentDictionary<Type, bool>();

        private bool CreateCacheEntry(Type type)
        {
            // This check matches generic interfaces by their open definition.
            // Dictionary<string,int> implements IDictionary<string,int>, whose definition
            // IDictionary<,> is in Types, so it is excluded.
            if (type.GetInterfaces().Where(t => t.IsGenericType)
                .Select(t => t.GetGenericTypeDefinition()).Any(t => Types.Contains(t)))
            {
                return true;
            }

            if (type.IsGenericType && Types.Contains(type.GetGenericTypeDefinition()))
            {
                return true;
            }

            // The last check is plain assignability to any listed type, such as a listed base
            // class or closed interface.
            return Types.Any(type.IsAssignableTo);
        }
    }
}
