// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Tracking types that the module calls.
namespace EPiServer.ContentApi.Core.Tracking;

public record ReferencedSiteMetadata(Guid SiteId, DateTime Saved);

/// <summary>What a content API response referenced, to know when it goes stale.</summary>
public class ContentApiTrackingContext
{
    public ISet<ReferencedSiteMetadata> ReferencedSites { get; } = new HashSet<ReferencedSiteMetadata>();
}

public interface IContentApiTrackingContextAccessor
{
    ContentApiTrackingContext Current { get; }
}

internal sealed class ContentApiTrackingContextAccessor : IContentApiTrackingContextAccessor
{
    private static readonly AsyncLocal<ContentApiTrackingContext> Context = new();
    public ContentApiTrackingContext Current => Context.Value ??= new ContentApiTrackingContext();
}
