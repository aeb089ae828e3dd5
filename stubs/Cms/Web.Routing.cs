// Stand-in for the CMS host program: the EPiServer.Web.Routing types that the module calls.
using System.Globalization;
using EPiServer.Core;
using EPiServer.Web;

namespace EPiServer.Web.Routing;

public class UrlResolverArguments
{
    public ContextMode ContextMode { get; set; } = ContextMode.Default;
    public bool ForceCanonical { get; set; }
    public bool ForceAbsolute { get; set; }
}

public interface IUrlResolver
{
    string GetUrl(ContentReference contentLink, string language, UrlResolverArguments urlResolverArguments);
}

public class EditUrlArguments
{
    public CultureInfo Language { get; set; }
    public bool ForceEditHost { get; set; }
    public bool ForceHost { get; set; }
}

/// <summary>URLs of the edit interface for content.</summary>
public class EditUrlResolver
{
    public const string EditPath = "/episerver/cms";

    /// <summary>
    /// This stub ignores ForceEditHost and ForceHost and always gives a relative URL under a fixed
    /// path. The CMS uses those flags to put a host in front of the edit URL.
    /// </summary>
    public virtual Uri GetEditViewUrl(ContentReference contentLink, EditUrlArguments arguments) =>
        new($"{EditPath}/#context=epi.cms.contentdata:///{contentLink}" + (arguments?.Language == null ? string.Empty : "&language=" + arguments.Language.Name), UriKind.Relative);

    public virtual string GetFullUrlToPath(SiteDefinition siteDefinition, string path) =>
        siteDefinition?.SiteUrl == null ? path : new Uri(siteDefinition.SiteUrl, path).ToString();
}

public static class RoutingConstants
{
    public const string LanguageQueryParameter = "epslanguage";
}

public static class PreviewUrlExtensions
{
    /// <summary>The URL of the content in preview mode; with tokens, the version is named in the query.</summary>
    public static string PreviewUrl(this IContent content, IUrlResolver urlResolver, ITemplateResolver templateResolver, bool usePreviewTokens)
    {
        var url = urlResolver.GetUrl(content.ContentLink, (content as ILocalizable)?.Language?.Name, new UrlResolverArguments { ContextMode = ContextMode.Preview });
        return usePreviewTokens && url != null ? url + (url.Contains('?') ? "&" : "?") + "epieditmode=false&id=" + content.ContentLink : url;
    }
}
