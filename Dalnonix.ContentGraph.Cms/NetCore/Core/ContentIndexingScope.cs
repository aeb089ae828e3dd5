/*
 * Tracks one indexing run and lends it dictionaries from a shared pool that keeps up to 100 idle
 * instances. GetDictionary borrows a dictionary under a static lock and records it in the scope.
 * Dispose turns indexing off, then clears each recorded dictionary and returns it to the pool. A
 * dictionary must not be used after its scope is disposed, because the pool may hand it out again.
 */
using Microsoft.Extensions.ObjectPool;
using System;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core;
public sealed class ContentIndexingScope : IDisposable
{
    private const int MaxDictionaries = 100;
    private static readonly object Lock = new object();

    /// <summary>
    /// This is settable internally so that the pool can be replaced.
    /// </summary>
    internal static ObjectPool<Dictionary<string, object>> DictionaryObjectPool { get; set; } =
        new DefaultObjectPool<Dictionary<string, object>>(new DefaultPooledObjectPolicy<Dictionary<string, object>>(), MaxDictionaries);

    private readonly List<Dictionary<string, object>> _scopeDictionaries = [];

    public ContentIndexingScope(bool isIndexing)
    {
        IsIndexing = isIndexing;
    }

    public bool IsIndexing { get; private set; }

    public void Dispose()
    {
        IsIndexing = false;
        lock (Lock)
        {
            foreach (Dictionary<string, object> dict in _scopeDictionaries)
            {
                dict.Clear();
                DictionaryObjectPool.Return(dict);
            }
        }
        _scopeDictionaries.Clear();
    }

    internal Dictionary<string, object> GetDictionary()
    {
        Dictionary<string, object>? dictionary = null;
        lock (Lock)
        {
            dictionary = DictionaryObjectPool.Get();
        }
        _scopeDictionaries.Add(dictionary!);
        return dictionary!;
    }
}
