/*
 * Exposes a settable ContentGraphContext for code that shares it.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Internal;

public interface IContentGraphContextAccessor
{
    ContentGraphContext Context { get; set; }
}
