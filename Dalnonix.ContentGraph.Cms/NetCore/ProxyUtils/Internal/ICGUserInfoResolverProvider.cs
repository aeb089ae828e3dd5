/*
 * Declares obtaining an ICGUserInfoResolver.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils.Internal
{
    public interface ICGUserInfoResolverProvider
    {
        ICGUserInfoResolver GetUserInfoResolver();
    }
}
