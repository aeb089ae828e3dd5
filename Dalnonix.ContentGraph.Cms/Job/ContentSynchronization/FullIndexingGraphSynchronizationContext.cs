/*
 * Sets up a full run that always has three steps in fixed order: content types, then content, then
 * journal collection, with the start time set to the current UTC time.
 */
using System.Threading;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization
{
    internal sealed class FullIndexingGraphSynchronizationContext : GraphIndexingJobSynchronizationContext
    {
        
        public FullIndexingGraphSynchronizationContext(CancellationToken cancellationToken) : base("Dalnonix Graph Full synchronization job", cancellationToken)
        {
            Steps.Add(new ContentTypeSynchronizationStep());
            Steps.Add(new ContentSynchronizationStep());
            Steps.Add(new CollectingContentJournalsStep());
        }
    }
}
