/*
 * The query key that asks the extraction service to cache its result.
 */
namespace Dalnonix.Query.Base.Internal
{
    internal static class CacheConstants
    {
        internal const string CacheParamKey = "cache";
    }
}
