/*
 * Keeps the delta synchronization job's progress as one record in the EPiServer Dynamic Data
 * Store, and every method uses DeltaSynchronizationJobState.SingletonId as its key. Each call
 * opens the store for that type and disposes it before returning. Loads fall back to 0 or a fresh
 * state when nothing has been saved yet. Saves write a whole new state object under the same id,
 * so they replace the record rather than merge into it.
 */
using System;
using EPiServer.Data.Dynamic;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public class DeltaSynchronizationJobStore
{
    private readonly DynamicDataStoreFactory _ddsFactory;

    public DeltaSynchronizationJobStore(DynamicDataStoreFactory ddsFactory)
    {
        _ddsFactory = ddsFactory;
    }

    [Obsolete("Use LoadState method instead.")]
    public virtual long LoadLastProcessedActivityId()
    {
        using var store = _ddsFactory.GetStore(typeof(DeltaSynchronizationJobState));
        var jobState = store.Load<DeltaSynchronizationJobState>(DeltaSynchronizationJobState.SingletonId);
        // Before the first save, this is 0.
        return jobState?.LastProcessedActivityId ?? 0;
    }
    
    public virtual DeltaSynchronizationJobState LoadState()
    {
        using var store = _ddsFactory.GetStore(typeof(DeltaSynchronizationJobState));
        var jobState = store.Load<DeltaSynchronizationJobState>(DeltaSynchronizationJobState.SingletonId);
        // Returns a fresh state instead of null when nothing is stored yet. That fresh state is
        // not written back.
        return jobState ?? new DeltaSynchronizationJobState();
    }

    [Obsolete("Use an overload that also accepts lastSuccessfulSynchronizationTime.")]
    public virtual void SaveLastProcessedActivityId(long lastProcessedActivityId)
    {
        using DynamicDataStore store = _ddsFactory.GetStore(typeof(DeltaSynchronizationJobState));
        // A new object replaces the stored record, so LastSuccessfulSynchronization takes whatever
        // value a new state object starts with.
        var jobState = new DeltaSynchronizationJobState
        {
            Id = DeltaSynchronizationJobState.SingletonId,
            LastProcessedActivityId = lastProcessedActivityId
        };
        store.Save(jobState);
    }
    
    public virtual void SaveLastProcessedActivityId(long lastProcessedActivityId, DateTime lastSuccessfulSynchronizationTime)
    {
        using DynamicDataStore store = _ddsFactory.GetStore(typeof(DeltaSynchronizationJobState));
        // Both values go into one record in one save, so the activity id and its time stay paired.
        var jobState = new DeltaSynchronizationJobState
        {
            Id = DeltaSynchronizationJobState.SingletonId,
            LastProcessedActivityId = lastProcessedActivityId,
            LastSuccessfulSynchronization = lastSuccessfulSynchronizationTime
        };
        store.Save(jobState);
    }
}
