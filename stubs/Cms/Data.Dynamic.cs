// Stand-in for the CMS host program: the EPiServer.Data.Dynamic types that the module calls. The
// stores keep JSON copies of the saved objects in memory, one store per stored type.
using System.Collections.Concurrent;
using EPiServer.Data;
using Newtonsoft.Json;

namespace EPiServer.Data.Dynamic;

public class DynamicDataStore : IDisposable
{
    private readonly ConcurrentDictionary<Guid, string> _records = new();

    public T Load<T>(Identity id) => _records.TryGetValue(id.ExternalId, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;

    public Identity Save(object value, Identity id)
    {
        _records[id.ExternalId] = JsonConvert.SerializeObject(value);
        return id;
    }

    public Identity Save(IDynamicData value) => Save(value, value.Id ??= Identity.NewIdentity());

    public void Dispose() { }
}

public class DynamicDataStoreFactory
{
    private readonly ConcurrentDictionary<Type, DynamicDataStore> _stores = new();

    public DynamicDataStore GetStore(Type storeType) => _stores.TryGetValue(storeType, out var store) || CanCreate(storeType) ? CreateStore(storeType) : null;

    public DynamicDataStore CreateStore(Type storeType) => _stores.GetOrAdd(storeType, _ => new DynamicDataStore());

    private static bool CanCreate(Type storeType) =>
        storeType.GetCustomAttributes(typeof(EPiServerDataStoreAttribute), true).Cast<EPiServerDataStoreAttribute>().Any(a => a.AutomaticallyCreateStore);
}

[AttributeUsage(AttributeTargets.Class)]
public class EPiServerDataStoreAttribute : Attribute
{
    public bool AutomaticallyCreateStore { get; set; }

    /// <summary>
    /// Nothing in this stub reads this flag.
    /// </summary>
    public bool AutomaticallyRemapStore { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class EPiServerDataTableAttribute : Attribute
{
    public string TableName { get; set; }
}

/// <summary>
/// Saving here serializes with Newtonsoft, which does not read this attribute, so marked properties
/// are still stored, unlike the CMS, which leaves them out.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class EPiServerIgnoreDataMemberAttribute : Attribute { }

public interface IDynamicData
{
    Identity Id { get; set; }
}
