/*
 * Persists one sync job state record in the CMS dynamic data store under the fixed SingletonId and
 * fronts it with the synchronized object cache. Every Load* method reads the whole record through
 * LoadJobState and falls back to 0, DateTime.MinValue or IDLE when the field has no value. Every
 * Save* method loads the record, sets one field and writes the whole record back through
 * SaveJobState, which then evicts the cache entry so the next read goes to the store.
 */
using EPiServer;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.Framework.Cache;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    /// <summary>
    /// Handles storage of SmoothDeployJob-related data
    /// </summary>
    [EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
    public class SmoothDeployJobStore : ISmoothDeployJobStore
    {
        // Load-N-Save functions should use ObjectCache for better performance

        private static readonly string CacheKey = $"epi:sd:{SmoothDeployJobState.SingletonId}";

        private readonly DynamicDataStoreFactory _dataStoreFactory;
        private readonly ISynchronizedObjectInstanceCache _cache;

        public SmoothDeployJobStore(DynamicDataStoreFactory ddsFactory, ISynchronizedObjectInstanceCache cache)
        {
            _dataStoreFactory = ddsFactory;
            _cache = cache;
        }

        /// <summary>
        /// Returns the result of Clone() on the cached object rather than the cached instance
        /// itself, so the Save* methods set fields on the returned object and not on the entry held
        /// by the cache. ReadStrategy.Wait makes concurrent callers on a cache miss wait for one
        /// load instead of each reading the store. A missing record yields a new default state.
        /// </summary>
        public SmoothDeployJobState LoadJobState()
        {
            // The ReadThrough method gets data from the cache.
            // If the data doesn't exist in the cache, the store will retrieve the data and save it in the cache.
            return _cache.ReadThrough(CacheKey, () =>
            {
                return GetStore().Load<SmoothDeployJobState>(SmoothDeployJobState.SingletonId) ?? new SmoothDeployJobState();
            }, ReadStrategy.Wait).Clone();
        }

        public void SaveJobState(SmoothDeployJobState jobState)
        {
            // The record is written before the cache entry is removed. In the reverse order, a
            // concurrent LoadJobState could re-cache the old record from the store before the save
            // lands.
            GetStore().Save(jobState, SmoothDeployJobState.SingletonId);
            _cache.Remove(CacheKey);
        }

        public virtual long LoadLastProcessedActivityId()
        {
            return LoadJobState()?.LastProcessedActivityId ?? 0;
        }

        /// <summary>
        /// Each setter is a read-modify-write of the whole record, so every other field keeps the
        /// value LoadJobState returned.
        /// </summary>
        public virtual void SaveLastProcessedActivityId(long lastProcessedActivityId)
        {
            var jobState = LoadJobState();

            jobState.LastProcessedActivityId = lastProcessedActivityId;

            SaveJobState(jobState);
        }

        public virtual DateTime LoadStartedSyncAt()
        {
            return LoadJobState()?.StartedSyncAt ?? DateTime.MinValue;
        }

        /// <summary>
        /// Passing null clears the stored time, and LoadStartedSyncAt then reports
        /// DateTime.MinValue.
        /// </summary>
        public virtual void SaveStartedSyncAt(DateTime? value)
        {
            var jobState = LoadJobState();

            jobState.StartedSyncAt = value;

            SaveJobState(jobState);
        }

        public virtual DateTime LoadStartedDeltaSyncAt()
        {
            return LoadJobState()?.StartedDeltaSyncAt ?? DateTime.MinValue;
        }

        public virtual void SaveStartedDeltaSyncAt(DateTime? value)
        {
            var jobState = LoadJobState();

            jobState.StartedDeltaSyncAt = value;

            SaveJobState(jobState);
        }

        public virtual DateTime LoadCommitedAt()
        {
            return LoadJobState()?.CommittedAt ?? DateTime.MinValue;
        }

        public virtual void SaveCommitedAt(DateTime? value)
        {
            var jobState = LoadJobState();

            jobState.CommittedAt = value;

            SaveJobState(jobState);
        }

        public virtual SmoothDeployJobState.SmoothDeployJobPhases LoadJobPhase()
        {
            return LoadJobState()?.JobPhase ?? SmoothDeployJobState.SmoothDeployJobPhases.IDLE;
        }

        public virtual void SaveJobPhase(SmoothDeployJobState.SmoothDeployJobPhases value)
        {
            var jobState = LoadJobState();

            jobState.JobPhase = value;

            SaveJobState(jobState);
        }

        public virtual int LoadItemsToSync()
        {
            return LoadJobState()?.ItemsToSync ?? 0;
        }

        public virtual void SaveItemsToSync(int value)
        {
            var jobState = LoadJobState();

            jobState.ItemsToSync = value;

            SaveJobState(jobState);
        }

        public virtual int LoadItemsSynced()
        {
            return LoadJobState()?.ItemsSynced ?? 0;
        }

        public virtual void SaveItemsSynced(int value)
        {
            var jobState = LoadJobState();

            jobState.ItemsSynced = value;

            SaveJobState(jobState);
        }

        public virtual DateTime LoadResettedAt()
        {
            return LoadJobState()?.ResetAt ?? DateTime.MinValue;
        }

        public virtual void SaveResettedAt(DateTime value)
        {
            var jobState = LoadJobState();

            jobState.ResetAt = value;

            SaveJobState(jobState);
        }

        /// <summary>
        /// Looks up the store mapped to SmoothDeployJobState and creates it when GetStore returns
        /// null, so the first load or save still has a store to work with.
        /// </summary>
        private DynamicDataStore GetStore()
        {
            return _dataStoreFactory.GetStore(typeof(SmoothDeployJobState)) ?? _dataStoreFactory.CreateStore(typeof(SmoothDeployJobState));
        }
    }
}
