/*
 * Registered as the singleton IClient, it passes the base address, app key and secret from
 * QueryOptions to the Client base constructor.
 */
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;

namespace Dalnonix.Query.Synchronizer.Configuration
{
    [ServiceConfiguration(typeof(IClient), Lifecycle = ServiceInstanceScope.Singleton)]
    public class FindClient : Client
    {
        public FindClient(QueryOptions options)
            : base(options.BaseAddress, options.AppKey, options.Secret)
        {
        }
    }
}
