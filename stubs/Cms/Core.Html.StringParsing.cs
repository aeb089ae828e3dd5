// Stand-in for the CMS host program: the EPiServer.Core.Html.StringParsing types that the module calls.
namespace EPiServer.Core.Html.StringParsing;

public interface IStringFragment
{
    string InternalFormat { get; }
}

public class StaticFragment : IStringFragment
{
    public StaticFragment(string html) { InternalFormat = html; }
    public string InternalFormat { get; }
}

/// <summary>Content embedded in rich text or a content area.</summary>
public class ContentFragment : IStringFragment
{
    public const string ContentDisplayOptionAttributeName = "data-epi-content-display-option";

    public ContentReference ContentLink { get; set; }
    public Guid ContentGuid { get; set; }
    public IDictionary<string, object> RenderSettings { get; set; } = new Dictionary<string, object>();
    public IEnumerable<string> AllowedRoles { get; set; }
    public string InternalFormat => $"<div data-contentlink=\"{ContentLink}\"></div>";
}
