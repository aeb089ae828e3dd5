/*
 * Holds depth state for building dummy content-type models: how deep the walk has gone, and how
 * deep dummy models may be reused. The allowed depth starts from the static default read at
 * construction, and Clone copies both values.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core;

public class DummyContentTypeContext
{
    public DummyContentTypeContext()
    {
        AllowedDeepLevels = DefaultMaxDeepLevel;
    }

    public static int DefaultMaxDeepLevel = 3;

    /// <summary>
    /// This is the actual deep levels that have been done.
    /// </summary>
    public int CurrentDeepLevels { get; set; }

    /// <summary>
    /// Reuse the dummy model up to the specified deep level in the graph
    /// </summary>
    public int AllowedDeepLevels { get; set; }

    internal DummyContentTypeContext Clone()
    {
        return (DummyContentTypeContext)MemberwiseClone();
    }
}
