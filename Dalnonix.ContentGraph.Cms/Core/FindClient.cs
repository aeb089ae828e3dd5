/*
 * Registers the single IClient instance, built from the base address, app key and secret held in
 * QueryOptions.
 */
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.Query.Base;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.ContentGraph.Cms.Core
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
