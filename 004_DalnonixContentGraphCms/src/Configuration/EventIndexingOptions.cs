/*
 * Options holding an event indexing switch, on by default, and a content type sync flag, off by
 * default.
 */
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Configuration
{
    [Options]
    public class EventIndexingOptions
    {
        public bool Enable { get; set; } = true;
        
        public bool SyncContentTypesOnInit { get; set; }
    }
}
