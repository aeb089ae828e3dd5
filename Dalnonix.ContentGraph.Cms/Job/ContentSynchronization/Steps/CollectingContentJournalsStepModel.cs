/*
 * Holds per-batch item counts for the content-processing step summary.
 */
namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps
{
    internal sealed record CollectingContentJournalsStepModel(string JournalId, int TotalNumberOfItems, int SkippedItems, int FailedItems);
}
