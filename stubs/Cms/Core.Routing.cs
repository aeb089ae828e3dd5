// Stand-in for the CMS host program: the EPiServer.Core.Routing types that the module calls.
using System.Globalization;
using EPiServer.Web;

namespace EPiServer.Core.Routing;

/// <summary>What a URL is generated for: content, language, mode, the URL itself and its host.</summary>
public class UrlGeneratorContext
{
    public ContentReference ContentLink { get; set; }
    public CultureInfo Language { get; set; }
    public ContextMode ContextMode { get; set; }
    public Url Url { get; set; }
    public HostDefinition Host { get; set; }
}

public class UrlGeneratorEventArgs : EventArgs
{
    public UrlGeneratorEventArgs(UrlGeneratorContext context) { Context = context; }
    public UrlGeneratorContext Context { get; }
    public bool IsCacheable { get; set; } = true;
}

public interface IContentUrlGeneratorEvents
{
    event EventHandler<UrlGeneratorEventArgs> GeneratedUrl;
}
