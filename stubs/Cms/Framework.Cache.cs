// Stand-in for the CMS host program: the EPiServer.Framework.Cache types that the module calls.
// One in-process cache; removing a master key removes the entries that depend on it.
using System.Collections.Concurrent;

namespace EPiServer.Framework.Cache;

public enum ReadStrategy { Immediate, Wait }

public class CacheEvictionPolicy(IEnumerable<string> cacheKeys, IEnumerable<string> masterKeys)
{
    public IReadOnlyList<string> CacheKeys { get; } = cacheKeys.ToList();

    public IReadOnlyList<string> MasterKeys { get; } = masterKeys.ToList();
}

public interface ISynchronizedObjectInstanceCache
{
    void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);

    bool TryGet<T>(string key, ReadStrategy readStrategy, out T value);

    T ReadThrough<T>(string key, Func<T> readValue, ReadStrategy readStrategy) where T : class;

    void Remove(string key);
}

internal sealed class SynchronizedObjectInstanceCache : ISynchronizedObjectInstanceCache
{
    private readonly ConcurrentDictionary<string, object> _entries = new();
    private readonly ConcurrentDictionary<string, ConcurrentBag<string>> _dependents = new();
    private readonly object _readLock = new();

    public void Insert(string key, object value, CacheEvictionPolicy evictionPolicy)
    {
        _entries[key] = value;
        foreach (var master in (evictionPolicy?.MasterKeys ?? []).Concat(evictionPolicy?.CacheKeys ?? []))
        {
            _dependents.GetOrAdd(master, _ => []).Add(key);
        }
    }

    public bool TryGet<T>(string key, ReadStrategy readStrategy, out T value)
    {
        var found = _entries.TryGetValue(key, out var entry) && entry is T;
        value = found ? (T)entry : default;
        return found;
    }

    /// <summary>
    /// The read strategy is ignored. Every miss is loaded under one lock shared by all keys, so
    /// concurrent misses always wait for each other, whereas in the CMS only Wait makes callers
    /// wait for a load already under way.
    /// </summary>
    public T ReadThrough<T>(string key, Func<T> readValue, ReadStrategy readStrategy) where T : class
    {
        if (TryGet(key, readStrategy, out T value))
        {
            return value;
        }

        lock (_readLock)
        {
            if (!TryGet(key, readStrategy, out value))
            {
                value = readValue();
                Insert(key, value, null);
            }

            return value;
        }
    }

    public void Remove(string key)
    {
        _entries.TryRemove(key, out _);
        if (_dependents.TryRemove(key, out var dependents))
        {
            foreach (var dependent in dependents)
            {
                Remove(dependent);
            }
        }
    }
}
