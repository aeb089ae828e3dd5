/*
 * Lists where an indexing event came from: UI, delayed publish job, project publishing or other.
 */
namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;

internal enum EventIndexingSource
{
    Other, Ui, DelayedPublishJob, ProjectPublishing
}
