/*
 * Holds connection settings and feature flags; QueryOptionsTransform fills every property from app
 * settings, and FindClient passes the address, key and secret to the client.
 */
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Configuration
{
    [Options]
    public class QueryOptions
    {
        public string BaseAddress { get; set; }

        public string AppKey { get; set; }

        public string Secret { get; set; }

        public string SingleKey { get; set; }

        public bool EnableExperimental { get; set; }

        public bool AllowSendingLog { get; set; }

        public bool AllowSyncDraftContent { get; set; }
    }
}
