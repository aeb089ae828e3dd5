/*
 * Limits activity-log truncation to the last activity id in the synchronization state store, read
 * again on each access, and sets no date limit.
 */
using EPiServer.DataAbstraction.Activities;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using System;

namespace Dalnonix.ContentGraph.Cms.Job.Internal
{
    internal sealed class DeltaSynchronizationActivityTruncateRestriction : ITruncateRestriction
    {
        private DeltaSynchronizationJobStore _store;

        public DeltaSynchronizationActivityTruncateRestriction(DeltaSynchronizationJobStore store)
        {
            _store = store;
        }

        public long? ActivityId => _store.LoadState().LastProcessedActivityId;

        public DateTime? ActivityDate => null;
    }

}
