/*
 * Holds what a preview URL callback decided: a new URL, a skip, or nothing.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Preview;

public sealed class PreviewUrlHandlerResult
{
    public Uri Url { get; set; }

    public bool Updated { get; private set; }

    public bool Skipped { get; private set; }

    /// <summary>
    /// Skip and NoResult return these shared instances, with Updated false on both, while Update
    /// builds a new one per call.
    /// </summary>
    private static readonly PreviewUrlHandlerResult SkippedHandlerResult = new PreviewUrlHandlerResult { Skipped = true };

    private static readonly PreviewUrlHandlerResult NoResultHandlerResult = new PreviewUrlHandlerResult();

    public static PreviewUrlHandlerResult Update(Uri url)
    {
        return new PreviewUrlHandlerResult { Url = url, Updated = true };
    }

    public static PreviewUrlHandlerResult Skip()
    {
        return SkippedHandlerResult;
    }

    public static PreviewUrlHandlerResult NoResult()
    {
        return NoResultHandlerResult;
    }
}
