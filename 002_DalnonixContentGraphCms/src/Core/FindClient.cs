using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Core;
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
