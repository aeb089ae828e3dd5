/*
 * Distinguishes two kinds of synchronization problem: Skipped and Warning.
 */
namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization
{
    internal enum GraphSynchronizationErrorType
    {
        Skipped, Warning
    }
}
