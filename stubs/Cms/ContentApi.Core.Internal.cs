// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Internal types that the module calls.
using System.Globalization;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.Core;
using EPiServer.Web.Routing;

namespace EPiServer.ContentApi.Core.Internal;

public class ContentLoaderService
{
    private readonly IContentLoader _contentLoader;

    public ContentLoaderService(IContentLoader contentLoader) { _contentLoader = contentLoader; }

    public virtual IContent Get(ContentReference contentReference, string language) =>
        _contentLoader.TryGet(contentReference, language == null ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(language), out IContent content) ? content : null;
}

/// <summary>Resolves content URLs, absolute when the options ask for it.</summary>
public class UrlResolverService
{
    private readonly IUrlResolver _urlResolver;
    private readonly ContentApiOptions _options;

    public UrlResolverService(IUrlResolver urlResolver, ContentApiOptions options)
    {
        _urlResolver = urlResolver;
        _options = options;
    }

    public virtual string ResolveUrl(ContentReference contentLink, string language)
    {
        var url = _urlResolver.GetUrl(contentLink, language, new UrlResolverArguments());
        if (url == null || !_options.ForceAbsolute || Uri.IsWellFormedUriString(url, UriKind.Absolute)) return url;
        var site = EPiServer.Web.SiteDefinition.Current?.SiteUrl;
        return site == null ? url : new Uri(site, url).ToString();
    }
}
