// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Serialization.Internal types that the module calls.
using System.Globalization;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web;

namespace EPiServer.ContentApi.Core.Serialization.Internal;

public interface IContentModelReferenceConverter
{
    ContentModelReference GetContentModelReference(IContent content);
    ContentModelReference GetContentModelReference(ContentReference contentReference);
}

/// <summary>Builds references for models from content, with the content's URL.</summary>
internal sealed class ContentModelReferenceConverter : IContentModelReferenceConverter
{
    private readonly IContentLoader _contentLoader;
    private readonly UrlResolverService _urlResolverService;

    public ContentModelReferenceConverter(IContentLoader contentLoader, UrlResolverService urlResolverService)
    {
        _contentLoader = contentLoader;
        _urlResolverService = urlResolverService;
    }

    public ContentModelReference GetContentModelReference(IContent content) => content == null ? null : new ContentModelReference
    {
        Id = content.ContentLink.ID,
        WorkId = content.ContentLink.WorkID,
        GuidValue = content.ContentGuid,
        ProviderName = content.ContentLink.ProviderName,
        Url = _urlResolverService.ResolveUrl(content.ContentLink, (content as ILocalizable)?.Language?.Name)
    };

    public ContentModelReference GetContentModelReference(ContentReference contentReference) =>
        ContentReference.IsNullOrEmpty(contentReference) ? null
        : _contentLoader.TryGet(contentReference, out IContent content) ? GetContentModelReference(content)
        : new ContentModelReference { Id = contentReference.ID, WorkId = contentReference.WorkID, ProviderName = contentReference.ProviderName };
}

public interface ISiteDefinitionConverter
{
    SiteDefinitionModel Convert(SiteDefinition siteDefinition, ConverterContext context);
}

internal sealed class SiteDefinitionConverter : ISiteDefinitionConverter
{
    private readonly IContentModelReferenceConverter _referenceConverter;

    public SiteDefinitionConverter(IContentModelReferenceConverter referenceConverter) { _referenceConverter = referenceConverter; }

    public SiteDefinitionModel Convert(SiteDefinition siteDefinition, ConverterContext context) => new()
    {
        Id = siteDefinition.Id,
        Name = siteDefinition.Name,
        Languages = siteDefinition.Languages.Select(l => new ContentLanguageModel { Name = l.Name, DisplayName = l.NativeName }).ToList(),
        Hosts = siteDefinition.Hosts.Select(h => new HostDefinitionModel { Name = h.Name, Type = h.Type.ToString(), Language = h.Language == null ? null : new ContentLanguageModel { Name = h.Language.Name, DisplayName = h.Language.NativeName } }).ToList(),
        ContentRoots = new Dictionary<string, ContentModelReference>
        {
            ["StartPage"] = _referenceConverter.GetContentModelReference(siteDefinition.StartPage),
            ["RootPage"] = _referenceConverter.GetContentModelReference(siteDefinition.RootPage),
            ["WasteBasket"] = _referenceConverter.GetContentModelReference(siteDefinition.WasteBasket),
        }
    };
}

/// <summary>The model type registered for a property type.</summary>
public class TypeModel
{
    public Type PropertyType { get; set; }
    public Type ModelType { get; set; }
}

/// <summary>Finds, among the loaded property model classes, the one whose constructor takes the given property type.</summary>
public class TypeModelResolver
{
    private static readonly Lazy<List<TypeModel>> Models = new(() => AppDomain.CurrentDomain.GetAssemblies()
        .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
        .Where(t => !t.IsAbstract && typeof(IPropertyModel).IsAssignableFrom(t) && !typeof(IExcludeFromModelTypeRegistration).IsAssignableFrom(t))
        .SelectMany(t => t.GetConstructors().Select(c => c.GetParameters()).Where(p => p.Length > 0 && typeof(PropertyData).IsAssignableFrom(p[0].ParameterType)).Select(p => new TypeModel { PropertyType = p[0].ParameterType, ModelType = t }))
        .ToList());

    public virtual TypeModel Resolve(Type propertyType) => propertyType == null ? null : Models.Value.FirstOrDefault(m => m.PropertyType == propertyType);
}

public class ReflectionService
{
    public virtual object GetPropertyValue(object target, string propertyName) => target?.GetType().GetProperty(propertyName)?.GetValue(target);
}

/// <summary>Names the content type of a content item, from the model's class name up to its base kind.</summary>
public class ContentTypeResolver
{
    private readonly IContentTypeRepository _contentTypeRepository;

    public ContentTypeResolver(IContentTypeRepository contentTypeRepository) { _contentTypeRepository = contentTypeRepository; }

    public virtual List<string> Resolve(IContent content)
    {
        var contentType = _contentTypeRepository.Load(content.ContentTypeID);
        var names = new List<string>();
        if (!string.IsNullOrEmpty(contentType?.Base.Name)) names.Add(contentType.Base.Name);
        names.Add(contentType?.Name ?? content.GetType().Name);
        return names;
    }
}

/// <summary>Converts content to its API model: the standard fields, then each property through its converter (flattened when the options say so).</summary>
public class DefaultContentConverter : IContentConverter
{
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IContentModelReferenceConverter _contentModelService;
    private readonly ContentLoaderService _contentLoaderService;
    private readonly IPropertyConverterResolver _propertyConverterResolver;
    private readonly ContentTypeResolver _contentTypeResolver;

    protected DefaultContentConverter() { }

    public DefaultContentConverter(IContentTypeRepository contentTypeRepository, ReflectionService reflectionService, IContentModelReferenceConverter contentModelService, IContentVersionRepository contentVersionRepository, ContentLoaderService contentLoaderService, UrlResolverService urlResolverService, IPropertyConverterResolver propertyConverterResolver, ContentTypeResolver contentTypeResolver)
    {
        _contentTypeRepository = contentTypeRepository;
        _contentModelService = contentModelService;
        _contentLoaderService = contentLoaderService;
        _propertyConverterResolver = propertyConverterResolver;
        _contentTypeResolver = contentTypeResolver;
    }

    public virtual ContentApiModel Convert(IContent content, ConverterContext converterContext)
    {
        var model = CreateDefaultModel(content);
        model.Properties = ExtractCustomProperties(content, converterContext);
        if (converterContext.Options?.FlattenPropertyModel == true) model.FlattenProperties();
        return model;
    }

    protected virtual ContentApiModel CreateDefaultModel(IContent content)
    {
        var localizable = content as ILocalizable;
        var versionable = content as IVersionable;
        var changeTrackable = content as IChangeTrackable;
        var contentLink = _contentModelService.GetContentModelReference(content);
        return new ContentApiModel
        {
            ContentLink = contentLink,
            Name = content.Name,
            ParentLink = _contentModelService.GetContentModelReference(content.ParentLink),
            ContentType = _contentTypeResolver.Resolve(content),
            Language = Language(localizable?.Language),
            MasterLanguage = Language(localizable?.MasterLanguage),
            ExistingLanguages = localizable?.ExistingLanguages.Select(Language).Cast<LanguageModel>().ToList() ?? [],
            Url = contentLink?.Url,
            Status = versionable?.Status.ToString(),
            StartPublish = versionable?.StartPublish,
            StopPublish = versionable?.StopPublish,
            Changed = changeTrackable?.Changed,
            Created = changeTrackable?.Created,
            Saved = changeTrackable?.Saved,
        };
    }

    protected virtual IDictionary<string, object> ExtractCustomProperties(IContent content, ConverterContext contentMappingContext)
    {
        var properties = new Dictionary<string, object>();
        var contentType = GetContentTypeById(content.ContentTypeID);
        foreach (var property in content.Property.Where(p => !p.IsMetaData))
        {
            if (ShouldPropertyBeIgnored(contentType, property, contentMappingContext)) continue;
            var model = _propertyConverterResolver.Resolve(property)?.Convert(property, contentMappingContext);
            if (model is Models.IExpandableProperty expandable && contentMappingContext.ShouldExpand(property.Name))
            {
                expandable.Expand(contentMappingContext.Language);
            }
            AddToPropertyMap(properties, property.Name, model);
        }
        return properties;
    }

    protected ContentType GetContentTypeById(int contentTypeId) => _contentTypeRepository.Load(contentTypeId);

    /// <summary>A property is left out when the request selects other properties, or when its type no longer defines it.</summary>
    protected bool ShouldPropertyBeIgnored(ContentType contentType, PropertyData property, ConverterContext converterContext) =>
        converterContext.SelectedProperties.Any() && !converterContext.SelectedProperties.Contains(property.Name, StringComparer.OrdinalIgnoreCase)
        || contentType != null && contentType.PropertyDefinitions.Count > 0 && !contentType.PropertyDefinitions.Any(d => d.Name == property.Name);

    protected void AddToPropertyMap(IDictionary<string, object> properties, string name, IPropertyModel model)
    {
        if (model != null) properties[name] = model;
    }

    private static ContentLanguageModel Language(CultureInfo culture) => culture == null ? null : new ContentLanguageModel { Name = culture.Name, DisplayName = culture.NativeName };
}

/// <summary>The stand-in's own property converter: a plain model holding the property's value; rich text holds its HTML.</summary>
internal sealed class DefaultPropertyConverter : IPropertyConverter, IPropertyConverterProvider
{
    public int SortOrder => 0;
    public IPropertyConverter Resolve(PropertyData propertyData) => this;
    public IPropertyModel Convert(PropertyData propertyData, ConverterContext contentMappingContext) =>
        propertyData is PropertyXhtmlString xhtml ? new XhtmlPropertyModel(xhtml, contentMappingContext) : new ValuePropertyModel(propertyData);

    private sealed class ValuePropertyModel : PropertyModel<object, PropertyData>
    {
        public ValuePropertyModel(PropertyData propertyData) : base(propertyData) { Value = propertyData.Value; }
    }
}

/// <summary>Fills the master language of a model from the content it was made from.</summary>
public class ExpandMasterLanguageModelFilter : IContentApiModelFilter
{
    private readonly IContentLoader _contentLoader;

    public ExpandMasterLanguageModelFilter(IContentLoader contentLoader) { _contentLoader = contentLoader; }

    public Type HandledContentApiModel => typeof(ContentApiModel);

    public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
    {
        if (contentApiModel.MasterLanguage != null || contentApiModel.ContentLink?.Id is not int id) return;
        if (_contentLoader.TryGet(new ContentReference(id), out IContent content) && content is ILocalizable { MasterLanguage: { } master })
        {
            contentApiModel.MasterLanguage = new ContentLanguageModel { Name = master.Name, DisplayName = master.NativeName };
        }
    }
}
