/*
 * Registers a singleton IClient whose base client is built from the QueryOptions address, app key
 * and secret; the single key is not passed on.
 */
using Dalnonix.ContentGraph.Core;
using Dalnonix.ContentGraph.Cms.Configuration;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Configuration
{
    [ServiceConfiguration(typeof(IClient), Lifecycle = ServiceInstanceScope.Singleton)]
    public class FindClient : Client
    {
        public FindClient(QueryOptions options) : base(options.BaseAddress, options.AppKey, options.Secret)
        {
        }
    }
}
