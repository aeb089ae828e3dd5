/*
 * Option switches where event indexing defaults to on and content type sync at initialization
 * defaults to off.
 */
using EPiServer.ServiceLocation;
namespace Dalnonix.Query.Synchronizer.Configuration
{
    [Options]
    public class EventIndexingOptions
    {
        public bool Enable { get; set; } = true;

        public bool SyncContentTypesOnInit { get; set; }

    }
}
