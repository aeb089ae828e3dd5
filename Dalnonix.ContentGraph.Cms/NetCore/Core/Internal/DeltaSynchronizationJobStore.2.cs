/*
 * Persists one long value, the last processed activity id, in the Dynamic Data Store as a
 * DeltaSynchronizationJobState record under the fixed SingletonId. Each call gets the store or
 * creates it if it is missing.
 */
using EPiServer.Data.Dynamic;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class DeltaSynchronizationJobStore
    {
        private readonly DynamicDataStoreFactory _ddsFactory;

        public DeltaSynchronizationJobStore(
            DynamicDataStoreFactory ddsFactory)
        {
            _ddsFactory = ddsFactory;
        }

        public virtual long LoadLastProcessedActivityId()
        {
            // GetStore returns null when the store does not exist yet, in which case it is
            // created.
            using(var store =  _ddsFactory.GetStore(typeof(DeltaSynchronizationJobState)) ?? _ddsFactory.CreateStore(typeof(DeltaSynchronizationJobState)))
            {
                var jobState = store.Load<DeltaSynchronizationJobState>(DeltaSynchronizationJobState.SingletonId);
                // Returns 0 when no record has been saved yet.
                return jobState?.LastProcessedActivityId ?? 0L;
            }
        }

        public virtual void SaveLastProcessedActivityId(long lastProcessedActivityId)
        {
            using(var store = _ddsFactory.GetStore(typeof(DeltaSynchronizationJobState)) ?? _ddsFactory.CreateStore(typeof(DeltaSynchronizationJobState)))
            {
                var jobState = new DeltaSynchronizationJobState()
                {    
                    Id = DeltaSynchronizationJobState.SingletonId,
                    LastProcessedActivityId = lastProcessedActivityId,
                };

                // Every save uses the same SingletonId, so it targets the single record.
                store.Save(jobState);
            }
        }
    }
}
