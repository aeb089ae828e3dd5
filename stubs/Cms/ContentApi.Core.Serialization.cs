// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Serialization types that the module calls.
using System.Globalization;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.Web;

namespace EPiServer.ContentApi.Core.Serialization;

/// <summary>What a conversion is for: the content, language, selected and expanded property names.</summary>
public class ConverterContext
{
    public ConverterContext(ContentApiOptions options, string select, string expand, bool excludePersonalizedContent, CultureInfo language, ContextMode contextMode = ContextMode.Default)
        : this(ContentReference.EmptyReference, language, options, contextMode, select, expand, excludePersonalizedContent) { }

    public ConverterContext(ContentReference contentReference, CultureInfo language, ContentApiOptions options, ContextMode contextMode, string select, string expand, bool excludePersonalizedContent)
    {
        ContentReference = contentReference;
        Language = language;
        Options = options;
        ContextMode = contextMode;
        SelectedProperties = Split(select);
        ExpandedProperties = Split(expand);
        ExcludePersonalizedContent = excludePersonalizedContent;
    }

    public ContentReference ContentReference { get; set; }
    public CultureInfo Language { get; set; }
    public ContentApiOptions Options { get; }
    public ContextMode ContextMode { get; }
    public IEnumerable<string> SelectedProperties { get; }
    public IEnumerable<string> ExpandedProperties { get; }
    public bool ExcludePersonalizedContent { get; }
    public bool IsContentManagementRequest { get; set; }

    public bool ShouldExpand(string propertyName) => ExpandedProperties.Any(p => p == "*" || string.Equals(p, propertyName, StringComparison.OrdinalIgnoreCase));

    private static List<string> Split(string value) => (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

public interface IPropertyModel
{
    string Name { get; set; }
    string PropertyDataType { get; set; }
}

public interface IExcludeFromModelTypeRegistration { }

public interface IContentApiModelFilter
{
    Type HandledContentApiModel { get; }
    void Filter(ContentApiModel contentApiModel, ConverterContext converterContext);
}

public interface IContentConverter
{
    ContentApiModel Convert(IContent content, ConverterContext converterContext);
}

public interface IContentConverterProvider
{
    int SortOrder { get; }
    IContentConverter Resolve(IContent content);
}

public interface IContentConverterResolver
{
    IContentConverter Resolve(IContent content);
    IContentConverter Resolve(ConverterContext converterContext);
}

public interface IPropertyConverter
{
    IPropertyModel Convert(PropertyData propertyData, ConverterContext contentMappingContext);
}

public interface IPropertyConverterProvider
{
    int SortOrder { get; }
    IPropertyConverter Resolve(PropertyData propertyData);
}

public interface IPropertyConverterResolver
{
    IPropertyConverter Resolve(PropertyData propertyData);
}

/// <summary>Picks the first provider, by descending sort order, that answers for the content or property. Providers are resolved at first use, since converters ask for the resolver themselves.</summary>
internal sealed class ConverterResolver(IServiceProvider serviceProvider) : IContentConverterResolver, IPropertyConverterResolver
{
    private IEnumerable<T> Providers<T>() => (IEnumerable<T>)serviceProvider.GetService(typeof(IEnumerable<T>)) ?? [];

    public IContentConverter Resolve(IContent content) => Providers<IContentConverterProvider>().OrderByDescending(p => p.SortOrder).Select(p => p.Resolve(content)).FirstOrDefault(c => c != null);

    public IContentConverter Resolve(ConverterContext converterContext) => Resolve((IContent)null);

    public IPropertyConverter Resolve(PropertyData propertyData) => Providers<IPropertyConverterProvider>().OrderByDescending(p => p.SortOrder).Select(p => p.Resolve(propertyData)).FirstOrDefault(c => c != null);
}
