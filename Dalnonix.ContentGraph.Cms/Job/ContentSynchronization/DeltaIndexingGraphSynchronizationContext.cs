/*
 * Builds a change-only run's step list from counts of pending work, adding content-type, content,
 * deletion and journal-collection steps only when each has something to do. The steps go in that
 * fixed order, and the base class's StartStep depends on it because it picks the first step that
 * has not started. The deletion step is also kept in its own property, so deletion results go
 * through helpers that do nothing when no deletion step was created.
 */
using System;
using System.Threading;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization
{
    internal sealed class DeltaIndexingGraphSynchronizationContext : GraphIndexingJobSynchronizationContext
    {
        public DeltaIndexingGraphSynchronizationContext(
            bool fullContentTypesSync,
            int contentTypesToSync,
            int contentActivitiesToSync,
            int contentToDelete,
            DateTime startTime,
            CancellationToken cancellationToken) : base("Dalnonix Graph Delta synchronization job", startTime, cancellationToken)
        {
            if (fullContentTypesSync || contentTypesToSync > 0)
            {
                Steps.Add(new ContentTypeSynchronizationStep());
            }

            if (contentActivitiesToSync > 0)
            {
                Steps.Add(new ContentSynchronizationStep());
            }

            if (contentToDelete > 0)
            {
                ContentDeletionStep = new ContentDeletionStep();
                Steps.Add(ContentDeletionStep);
            }

            // Journal collection is added last, after any deletion step, and only when content
            // activities exist, so a deletion-only run has no journal step.
            if (contentActivitiesToSync > 0)
            {
                Steps.Add(new CollectingContentJournalsStep());
            }
        }
        
        internal ContentDeletionStep ContentDeletionStep { get; }

        public void FinishContentDeletionStep(GraphSynchronizationStepStatus status, Response response = null)
        {
            if (ContentDeletionStep == null)
            {
                return;
            }

            if (response != null)
            {
                // The deletion response becomes a batch built with 0, where the content step
                // passes the response's sent-item count instead.
                var batch = new ContentSynchronizationBatch(0) {Response = response};
                ContentDeletionStep.AddBatch(batch);
            }

            ContentDeletionStep.StopExecution(status);
        }

        public void AddContentDeletionBatch(ContentSynchronizationBatch batch)
        {
            ContentDeletionStep?.AddBatch(batch);
        }
    }
}
