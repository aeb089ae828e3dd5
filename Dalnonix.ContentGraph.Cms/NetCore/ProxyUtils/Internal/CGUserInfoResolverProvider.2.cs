/*
 * Picks the user-info resolver for proxied requests. A resolver registered in the service
 * container wins, and the claims-based EpiOIDCCGUserInfoResolver over the current HTTP context is
 * the fallback.
 */
using Microsoft.AspNetCore.Http;
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils.Internal
{
    public class CGUserInfoResolverProvider : ICGUserInfoResolverProvider
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IServiceProvider _serviceProvider;
        public CGUserInfoResolverProvider(IHttpContextAccessor httpContextAccessor, IServiceProvider serviceProvider)
        {
            _httpContextAccessor = httpContextAccessor;
            _serviceProvider = serviceProvider;
        }

        public ICGUserInfoResolver GetUserInfoResolver()
        {
            try
            {
                return EPiServer.ServiceLocation.ServiceProviderExtensions.GetInstance<ICGUserInfoResolver>(_serviceProvider);
            }
            catch (InvalidOperationException)
            {

                // Reached when resolving from the container throws InvalidOperationException; a
                // new fallback instance is built on each such call.
                return new EpiOIDCCGUserInfoResolver(_httpContextAccessor);
            }
        }
    }
}
