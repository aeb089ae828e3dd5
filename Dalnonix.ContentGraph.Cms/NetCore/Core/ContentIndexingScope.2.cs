/*
 * Marks a span of work as indexing and lends it dictionaries from a pool shared by all scopes. The
 * dictionaries are cleared and given back when the scope is disposed. GraphPropertyAttribute tags
 * a property with an indexing mode.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.ObjectPool;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    public sealed class ContentIndexingScope : IDisposable
    {
        /// <summary>
        /// Shared by every scope; the setter lets internal code swap in another pool.
        /// </summary>
        internal static ObjectPool<Dictionary<string, object>> DictionaryObjectPool { get; set; } = new DefaultObjectPool<Dictionary<string, object>>(new DefaultPooledObjectPolicy<Dictionary<string, object>>(), MaxDictionaries);

        /// <summary>
        /// Retention cap for the pool: at most 100 returned dictionaries are kept, and the pool
        /// discards any extras.
        /// </summary>
        private const int MaxDictionaries = 100;
        private readonly List<Dictionary<string, object>> _scopeDictionaries = new List<Dictionary<string, object>>();
        /// <summary>
        /// One static lock serialises pool access across all scopes; the per-scope list is not
        /// guarded by it.
        /// </summary>
        private static readonly object _lock = new();

        public ContentIndexingScope(bool isIndexing)
        {
            IsIndexing = isIndexing;
        }

        public bool IsIndexing { get; private set; }

        public void Dispose()
        {
            // Dictionaries handed out by GetDictionary must not be used after this point, since
            // they are cleared and may be lent to another scope.
            IsIndexing = false;

            lock (_lock)
            {
                foreach (var disposableDictionary in _scopeDictionaries)
                {
                    disposableDictionary.Clear();
                    DictionaryObjectPool.Return(disposableDictionary);
                }
            }

            _scopeDictionaries.Clear();
        }

        internal Dictionary<string, object> GetDictionary()
        {
            Dictionary<string, object> dictionary = null;

            lock (_lock)
            {
                dictionary = DictionaryObjectPool.Get();

            }

            // Tracking the dictionary here is what lets Dispose return it; callers do not return
            // it themselves.
            _scopeDictionaries.Add(dictionary);

            return dictionary;
        }
    }

    /// <summary>
    /// Marker for properties only; its Mode is fixed when the attribute is constructed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class GraphPropertyAttribute : Attribute
    {
        public PropertyIndexingMode Mode { get; private set; }

        public GraphPropertyAttribute(PropertyIndexingMode mode)
        {
            Mode = mode;
        }
    }
}
