// Stand-in for the CMS host program: the EPiServer.Web types that the module calls.
using System.Globalization;
using EPiServer.Core;

namespace EPiServer.Web;

public enum ContextMode { Undefined, Default, Edit, Preview }

public static class ContextModeExtensions
{
    public static bool EditOrPreview(this ContextMode mode) => mode is ContextMode.Edit or ContextMode.Preview;
}

public class HostDefinition
{
    public string Name { get; set; }
    public SiteDefinition Site { get; set; }
    public Url Url => new((Name.Contains("://") ? Name : "http://" + Name) + "/");
    public CultureInfo Language { get; set; }
    public HostDefinitionType Type { get; set; }
}

public enum HostDefinitionType { Undefined, Edit, Primary, RedirectPermanent, RedirectTemporary }

public static class HostDefinitionExtensions
{
    public static HostDefinition FirstOfType(this IEnumerable<HostDefinition> hosts, HostDefinitionType type) => hosts?.FirstOrDefault(h => h.Type == type);
}

/// <summary>A site: its name, address, start page, hosts and languages.</summary>
public class SiteDefinition
{
    public static SiteDefinition Current { get; set; } = new();
    public static SiteDefinition Empty => new();

    public Guid Id { get; set; }
    public string Name { get; set; }
    public Uri SiteUrl { get; set; }
    public ContentReference StartPage { get; set; } = ContentReference.EmptyReference;
    public ContentReference RootPage { get; set; } = ContentReference.RootPage;
    public ContentReference SiteAssetsRoot { get; set; } = ContentReference.EmptyReference;
    public ContentReference GlobalAssetsRoot { get; set; } = ContentReference.GlobalBlockFolder;
    public ContentReference WasteBasket { get; set; } = ContentReference.WasteBasket;
    public IList<HostDefinition> Hosts { get; set; } = new List<HostDefinition>();
    public IList<CultureInfo> Languages { get; set; } = new List<CultureInfo>();
    public DateTime Saved { get; set; }
}

public class SystemDefinition
{
    public static SystemDefinition Current { get; set; } = new();
    public ContentReference RootPage { get; set; } = ContentReference.RootPage;
    public ContentReference GlobalAssetsRoot { get; set; } = ContentReference.GlobalBlockFolder;
    public ContentReference ContentAssetsRoot { get; set; } = ContentReference.EmptyReference;
    public ContentReference WasteBasket { get; set; } = ContentReference.WasteBasket;
}

public interface ISiteDefinitionRepository
{
    IEnumerable<SiteDefinition> List();
    SiteDefinition Get(Guid id);
    void Save(SiteDefinition siteDefinition);
    void Delete(Guid id);
}

public interface ISiteDefinitionResolver
{
    SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard);
    SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard, bool fallbackToEmpty);
}

public class SiteDefinitionEventArgs : EventArgs
{
    public SiteDefinitionEventArgs(SiteDefinition site) { Site = site; }
    public SiteDefinition Site { get; }
}

public interface ISiteDefinitionEvents
{
    event EventHandler<SiteDefinitionEventArgs> SiteCreated;
    event EventHandler<SiteDefinitionEventArgs> SiteUpdated;
    event EventHandler<SiteDefinitionEventArgs> SiteDeleted;
}

public class PermanentLinkMap
{
    public PermanentLinkMap(Guid guid, ContentReference contentReference)
    {
        Guid = guid;
        ContentReference = contentReference;
    }

    public Guid Guid { get; }
    public ContentReference ContentReference { get; }
    public string PermanentLinkUrl => $"~/link/{Guid:N}.aspx";
}

public interface IPermanentLinkMapper
{
    PermanentLinkMap Find(Guid guid);
    PermanentLinkMap Find(ContentReference contentReference);
    IEnumerable<PermanentLinkMap> Find(IEnumerable<ContentReference> contentReferences);
    PermanentLinkMap Find(UrlBuilder url);
}

/// <summary>A URL being built: its parts and a query collection that changes it.</summary>
public class UrlBuilder
{
    private readonly Url _url;

    public UrlBuilder(string url)
    {
        _url = new Url(url);
        QueryCollection = System.Web.HttpUtility.ParseQueryString(_url.Query);
    }

    public UrlBuilder(Uri uri) : this(uri.ToString()) { }

    public System.Collections.Specialized.NameValueCollection QueryCollection { get; }
    public string Path { get => _url.Path; set => _url.Path = value; }
    public string Host { get => _url.Host; set => _url.Host = value; }
    public int Port { get => _url.Port; set => _url.Port = value; }
    public string Scheme { get => _url.Scheme; set => _url.Scheme = value; }
    public bool IsPathRelative => _url.IsPathRelative;

    public override string ToString()
    {
        _url.Query = QueryCollection.Count == 0 ? string.Empty : QueryCollection.ToString();
        return _url.ToString();
    }

    public static explicit operator string(UrlBuilder builder) => builder?.ToString();
    public static implicit operator Url(UrlBuilder builder) => builder == null ? null : new Url(builder.ToString());
}

public interface ITemplateResolver
{
    bool HasTemplate(IContentData content, string category);
}

/// <summary>The CMS module that sets up the web part of the site; other modules name it as a dependency.</summary>
public class InitializationModule : EPiServer.Framework.IInitializableModule
{
    /// <summary>
    /// Initialize and Uninitialize do nothing in this stub, unlike the CMS web module, which sets
    /// up the site's web services when the host starts.
    /// </summary>
    public void Initialize(EPiServer.Framework.Initialization.InitializationEngine context) { }
    public void Uninitialize(EPiServer.Framework.Initialization.InitializationEngine context) { }
}

public static class VirtualPathUtilityEx
{
    public static string AppendTrailingSlash(string path) => string.IsNullOrEmpty(path) || path.EndsWith('/') ? path : path + "/";
}
