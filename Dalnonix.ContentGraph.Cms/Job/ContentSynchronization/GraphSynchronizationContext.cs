/*
 * Holds per-run state shared with indexing code: statistics kept per content reference, a flag
 * that turns off hash checks, and a principal.
 */
using System.Security.Principal;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.NetCore.ContentStats;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization
{
    internal class GraphSynchronizationContext
    {
        public SyncJobStats JobStats { get; } = new SyncJobStats();
        
        public ContentStat Stats(ContentReference contentRef)
        {
            return JobStats.Stats(contentRef);
        }
        public bool SkipHashCheck { get; set; }

        public IPrincipal Principal { get; set; }
    }
}
