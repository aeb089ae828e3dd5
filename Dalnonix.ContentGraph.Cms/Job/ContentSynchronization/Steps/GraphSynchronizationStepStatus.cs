/*
 * States of a synchronization step: not started, running, completed, failed or canceled, or
 * completed with a warning or with errors. InProgress is Running; Succeeded and Finished are
 * Completed.
 */
namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps
{
    internal enum GraphSynchronizationStepStatus
    {
        NotStarted,
        Running,
        Completed,
        Failed,
        Canceled,
        Warning,
        FinishedWithErrors,
        InProgress = Running,
        Succeeded = Completed,
        Finished = Completed
    }
}
