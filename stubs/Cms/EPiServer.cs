// Stand-in for the CMS host program: the EPiServer types that the module calls.
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;

namespace EPiServer;

public interface IContentLoader
{
    T Get<T>(ContentReference contentLink) where T : IContentData;
    T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;
    T Get<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData;
    T Get<T>(Guid contentGuid) where T : IContentData;
    T Get<T>(Guid contentGuid, CultureInfo language) where T : IContentData;
    bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
    bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData;
    bool TryGet<T>(ContentReference contentLink, LoaderOptions settings, out T content) where T : IContentData;
    bool TryGet<T>(Guid contentGuid, out T content) where T : IContentData;
    bool TryGet<T>(Guid contentGuid, CultureInfo language, out T content) where T : IContentData;
    bool TryGet<T>(Guid contentGuid, LoaderOptions settings, out T content) where T : IContentData;
    IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
    IEnumerable<T> GetChildren<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;
    IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
    IEnumerable<IContent> GetAncestors(ContentReference contentLink);
    IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, CultureInfo language);
    IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LoaderOptions settings);
}

public interface IContentRepository : IContentLoader
{
    T GetDefault<T>(ContentReference parentLink) where T : IContentData;
    T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData;
    T GetDefault<T>(ContentReference parentLink, CultureInfo language) where T : IContentData;
    ContentReference Save(IContent content, SaveAction action);
    ContentReference Save(IContent content, SaveAction action, AccessLevel access);
    ContentReference Move(ContentReference contentLink, ContentReference destination);
    ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess);
    void Delete(ContentReference contentLink, bool forceDelete);
    void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access);
    void DeleteLanguageBranch(ContentReference contentLink, string languageBranch);
    IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool excludeDeleted);
}

/// <summary>A URL as the CMS stores it in properties.</summary>
public class Url
{
    public Url(string url) { OriginalString = url; Uri = new Uri(url ?? string.Empty, UriKind.RelativeOrAbsolute); }
    public string OriginalString { get; }
    public Uri Uri { get; }
    public string Host => Uri.IsAbsoluteUri ? Uri.Host : null;
    public int Port => Uri.IsAbsoluteUri ? Uri.Port : 0;
    public string Scheme => Uri.IsAbsoluteUri ? Uri.Scheme : null;
    public bool IsPathRelative => !Uri.IsAbsoluteUri;
    public override string ToString() => OriginalString;
}
