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

/// <summary>A URL whose parts can be read and changed; relative URLs keep only path and query.</summary>
public class Url
{
    private readonly UriBuilder _builder;

    public Url(string url)
    {
        IsPathRelative = !Uri.IsWellFormedUriString(url ?? string.Empty, UriKind.Absolute);
        _builder = new UriBuilder(new Uri(new Uri("http://localhost/"), url ?? string.Empty));
    }

    public bool IsPathRelative { get; private set; }
    public string Host { get => IsPathRelative ? null : _builder.Host; set { _builder.Host = value; IsPathRelative = false; } }
    public int Port { get => IsPathRelative ? 0 : _builder.Port; set => _builder.Port = value; }
    public string Scheme { get => IsPathRelative ? null : _builder.Scheme; set => _builder.Scheme = value; }
    public string Path { get => _builder.Path; set => _builder.Path = value; }
    public string Query { get => _builder.Query; set => _builder.Query = value; }
    public Uri Uri => IsPathRelative ? new Uri(_builder.Uri.PathAndQuery + _builder.Fragment, UriKind.Relative) : _builder.Uri;
    public override string ToString() => Uri.ToString();
}

public static class RuntimeModelExtensions
{
    /// <summary>The model class of an object (the stand-in makes no proxies, so the runtime type).</summary>
    public static Type GetOriginalType(this object model) => model.GetType();
}

public static class ReflectionHelper
{
    /// <summary>The generic types among the base classes and interfaces of a type, nearest base first.</summary>
    public static IEnumerable<Type> GetParentGenericTypes(this Type type)
    {
        for (var current = type?.BaseType; current != null; current = current.BaseType)
        {
            if (current.IsGenericType) yield return current;
        }

        foreach (var contract in type?.GetInterfaces() ?? [])
        {
            if (contract.IsGenericType) yield return contract;
        }
    }
}
