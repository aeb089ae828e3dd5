/*
 * Holds constant logging scope names: an indexing scope key with one value for each kind of
 * indexing, and a separate job key.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Internal
{
    internal static class LoggingScopes
    {
        internal static class Indexing
        {
            internal const string Key = "IndexingScope";

            /// <summary>
            /// One value for each indexing kind: event, delta, full and smooth rebuild, plus the
            /// content indexing store.
            /// </summary>
            internal const string EventIndexing = "EventIndexing";
            internal const string DeltaIndexing = "DeltaIndexing";
            internal const string FullIndexing = "FullIndexing";
            internal const string SmoothRebuildIndexing = "SmoothRebuildIndexing";
            internal const string ContentIndexingStore = "ContentIndexingStore";
        }

        internal static class Job
        {
            internal const string Key = "IndexingJob";
        }
    }
}
