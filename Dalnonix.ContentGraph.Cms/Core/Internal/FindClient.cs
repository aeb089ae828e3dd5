/*
 * Registers a singleton IClient built from the configured QueryOptions gateway address, app key
 * and secret.
 */
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfiguration(typeof(IClient), Lifecycle = ServiceInstanceScope.Singleton)]
    public class FindClient : Client
    {
        public FindClient(Configuration.QueryOptions options) : base(options.GatewayAddress, options.AppKey, options.Secret) { }
    }
}
