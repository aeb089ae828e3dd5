using EPiServer.ServiceLocation;

namespace Dalnonix.Query.Synchronizer.Configuration
{
    /// <summary>
    /// Options for event indexing
    /// </summary>
    [Options]
    public class EventIndexingOptions
    {
        /// <summary>
        /// Set this event indexing enabled or disabled
        /// </summary>
        public bool Enable { get; set; } = true;

        public bool SyncContentTypesOnInit { get; set; } = false;
    }
}
