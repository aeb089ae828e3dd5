/*
 * States of a synchronization step: not started, running, completed, failed or canceled.
 */
namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps
{
    internal enum GraphSynchronizationStepStatus
    {
        NotStarted,
        Running,
        Completed,
        Failed,
        Canceled
    }
}
