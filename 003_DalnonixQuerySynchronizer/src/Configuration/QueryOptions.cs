/*
 * Holds the service address, credentials and log flag that QueryOptionsTransform fills from app
 * settings and FindClient reads.
 */
using EPiServer.ServiceLocation;

namespace Dalnonix.Query.Synchronizer.Configuration
{
    [Options]
    public class QueryOptions
    {
        public string BaseAddress { get; set; }
        public string AppKey { get; set; }
        public string Secret { get; set; }
        public string SingleKey { get; set; }
        public bool AllowSendingLog { get; set; }
    }
}
