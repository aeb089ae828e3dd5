/*
 * Decides which ICGUserInfoResolver to hand out. It uses one resolved from the service provider
 * when resolution succeeds, and otherwise builds a new EpiOIDCCGUserInfoResolver over the current
 * HTTP context.
 */
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;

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
                return _serviceProvider.GetInstance<ICGUserInfoResolver>();
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException from resolution leads to the fallback; any other
                // exception still propagates.
                return new EpiOIDCCGUserInfoResolver(_httpContextAccessor);
            }
        }
    }
}
