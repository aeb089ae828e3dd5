// Stand-in for the CMS host program: the EPiServer.ContentApi.Core.Serialization.Models types that the module calls.
using System.Globalization;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;

namespace EPiServer.ContentApi.Core.Serialization.Models;

public interface IContentApiModel
{
    ContentModelReference ContentLink { get; set; }
    string Name { get; set; }
    IDictionary<string, object> Properties { get; set; }
}

public class ContentLanguageModel : LanguageModel { }

public class LanguageModel
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Link { get; set; }
}

/// <summary>A content item as the content API serializes it: identity, languages, type names and properties by name.</summary>
public class ContentApiModel : IContentApiModel
{
    public ContentModelReference ContentLink { get; set; }
    public string Name { get; set; }
    public LanguageModel Language { get; set; }
    public List<LanguageModel> ExistingLanguages { get; set; } = [];
    public LanguageModel MasterLanguage { get; set; }
    public List<string> ContentType { get; set; } = [];
    public ContentModelReference ParentLink { get; set; }
    public string RouteSegment { get; set; }
    public string Url { get; set; }
    public DateTime? Changed { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? StartPublish { get; set; }
    public DateTime? StopPublish { get; set; }
    public DateTime? Saved { get; set; }
    public string Status { get; set; }
    public IDictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

    /// <summary>Replaces each property model in the map by its flattened value.</summary>
    internal void FlattenProperties()
    {
        foreach (var key in Properties.Keys.ToList())
        {
            if (Properties[key] is IFlattenableProperty flattenable) Properties[key] = flattenable.Flatten();
        }
    }
}

public class ContentModelReference
{
    public int? Id { get; set; }
    public int? WorkId { get; set; }
    public Guid? GuidValue { get; set; }
    public string ProviderName { get; set; }
    public string Url { get; set; }
    public ContentApiModel Expanded { get; set; }
}

public interface IFlattenableProperty
{
    object Flatten();
}

/// <summary>A property's model: its name, data type and the value that is serialized.</summary>
public abstract class PropertyModel : IPropertyModel, IFlattenableProperty
{
    public string Name { get; set; }
    public string PropertyDataType { get; set; }
    public abstract object GetValue();
    public virtual object Flatten() => GetValue();
}

public class PropertyModel<TValue, TType> : PropertyModel where TType : PropertyData
{
    public PropertyModel(TType propertyData) : this(propertyData, null) { }

    public PropertyModel(TType propertyData, ConverterContext converterContext)
    {
        PropertyDataProperty = propertyData;
        ConverterContext = converterContext;
        Name = propertyData?.Name;
        PropertyDataType = propertyData?.GetType().Name;
        if (propertyData?.Value is TValue value) Value = value;
    }

    [Newtonsoft.Json.JsonIgnore]
    public TType PropertyDataProperty { get; }
    protected ConverterContext ConverterContext { get; }
    public TValue Value { get; set; }
    public override object GetValue() => Value;
}

public interface IExpandableProperty
{
    void Expand(CultureInfo language);
}

public interface IExpandableProperty<T> : IExpandableProperty
{
    T ExpandedValue { get; set; }
}

/// <summary>A property whose value points at other content; Expand loads that content into ExpandedValue.</summary>
public abstract class ExpandablePropertyModel<TValue, TType, TExpanded> : PropertyModel<TValue, TType>, IExpandableProperty<TExpanded> where TType : PropertyData
{
    protected ExpandablePropertyModel(TType propertyData, ConverterContext converterContext) : base(propertyData, converterContext) { }

    public TExpanded ExpandedValue { get; set; }
    public virtual void Expand(CultureInfo language) => ExpandedValue = ExtractExpandedValue(language);
    protected virtual TExpanded ExtractExpandedValue(CultureInfo language) => default;
    public override object Flatten() => ExpandedValue is null ? Value : ExpandedValue;
}

public class ContentAreaItemModel
{
    public ContentModelReference ContentLink { get; set; }
    public string DisplayOption { get; set; }
    public string Tag { get; set; }
    public InlineBlockPropertyModel InlineBlock { get; set; }
}

/// <summary>A block stored inside the item that holds it: its type names and properties.</summary>
public class InlineBlockPropertyModel : ContentApiModel
{
    public static bool IsNullOrEmpty(InlineBlockPropertyModel model) => model == null || model.Properties == null || model.Properties.Count == 0;

    public InlineBlockPropertyModel Flatten()
    {
        FlattenProperties();
        return this;
    }

    public ContentApiModel Expand() => this;
}

public class ContentAreaPropertyModel : ExpandablePropertyModel<IEnumerable<ContentAreaItemModel>, PropertyContentArea, IEnumerable<ContentApiModel>>
{
    public ContentAreaPropertyModel(PropertyContentArea propertyContentArea, ConverterContext converterContext) : base(propertyContentArea, converterContext)
    {
        // Only each item's content link and GUID are copied, so DisplayOption, Tag and InlineBlock
        // stay null, whereas the content API fills DisplayOption from the item's render settings.
        Value = (propertyContentArea?.Value as ContentArea)?.Items.Select(i => new ContentAreaItemModel { ContentLink = ContentModelReferenceFactory.Create(i.ContentLink, i.ContentGuid) }).ToList();
    }

    protected override IEnumerable<ContentApiModel> ExtractExpandedValue(CultureInfo language) => ContentModelReferenceFactory.Expand(Value?.Select(v => v.ContentLink), ConverterContext, language);
}

public class ContentAreaItemPropertyModel : ExpandablePropertyModel<ContentAreaItemModel, PropertyContentAreaItem, ContentApiModel>
{
    public ContentAreaItemPropertyModel(PropertyContentAreaItem propertyContentAreaItem, ConverterContext converterContext) : base(propertyContentAreaItem, converterContext)
    {
        var item = propertyContentAreaItem?.Value as ContentAreaItem;
        Value = item == null ? null : new ContentAreaItemModel { ContentLink = ContentModelReferenceFactory.Create(item.ContentLink, item.ContentGuid) };
    }

    protected override ContentApiModel ExtractExpandedValue(CultureInfo language) => ContentModelReferenceFactory.Expand([Value?.ContentLink], ConverterContext, language).FirstOrDefault();
}

public class ContentReferencePropertyModel : ExpandablePropertyModel<ContentModelReference, PropertyContentReference, ContentApiModel>
{
    public ContentReferencePropertyModel(PropertyContentReference propertyContentReference, ConverterContext converterContext) : base(propertyContentReference, converterContext)
    {
        Value = ContentModelReferenceFactory.Create(propertyContentReference?.Value as ContentReference, null);
    }

    protected override ContentApiModel ExtractExpandedValue(CultureInfo language) => ContentModelReferenceFactory.Expand([Value], ConverterContext, language).FirstOrDefault();
}

public class PageReferencePropertyModel : ExpandablePropertyModel<ContentModelReference, PropertyPageReference, ContentApiModel>
{
    public PageReferencePropertyModel(PropertyPageReference propertyPageReference, ConverterContext converterContext) : base(propertyPageReference, converterContext)
    {
        Value = ContentModelReferenceFactory.Create(propertyPageReference?.Value as ContentReference, null);
    }

    protected override ContentApiModel ExtractExpandedValue(CultureInfo language) => ContentModelReferenceFactory.Expand([Value], ConverterContext, language).FirstOrDefault();
}

public class ContentReferenceListPropertyModel : ExpandablePropertyModel<IEnumerable<ContentModelReference>, PropertyContentReferenceList, IEnumerable<ContentApiModel>>
{
    public ContentReferenceListPropertyModel(PropertyContentReferenceList propertyContentReferenceList, ConverterContext converterContext) : base(propertyContentReferenceList, converterContext)
    {
        Value = (propertyContentReferenceList?.Value as IEnumerable<ContentReference>)?.Select(r => ContentModelReferenceFactory.Create(r, null)).ToList();
    }

    protected override IEnumerable<ContentApiModel> ExtractExpandedValue(CultureInfo language) => ContentModelReferenceFactory.Expand(Value, ConverterContext, language);
}

public class LinkItemNode
{
    public LinkItemNode() { }
    public LinkItemNode(string href, string title, string target, string text, ContentModelReference contentLink = null)
    {
        Href = href;
        Title = title;
        Target = target;
        Text = text;
        ContentLink = contentLink;
    }

    public string Href { get; set; }
    public string Title { get; set; }
    public string Target { get; set; }
    public string Text { get; set; }
    public ContentModelReference ContentLink { get; set; }
}

public class LinkItemPropertyModel : ExpandablePropertyModel<LinkItemNode, PropertyLinkItem, ContentApiModel>
{
    public LinkItemPropertyModel(PropertyLinkItem propertyLinkItem, ConverterContext converterContext) : base(propertyLinkItem, converterContext)
    {
        var link = propertyLinkItem?.Link;
        Value = link == null ? null : new LinkItemNode(link.Href, link.Title, link.Target, link.Text);
    }

    protected override ContentApiModel ExtractExpandedValue(CultureInfo language) => ContentModelReferenceFactory.Expand([Value?.ContentLink], ConverterContext, language).FirstOrDefault();
}

public class LinkCollectionPropertyModel : ExpandablePropertyModel<IEnumerable<LinkItemNode>, PropertyLinkCollection, IEnumerable<ContentApiModel>>
{
    public LinkCollectionPropertyModel(PropertyLinkCollection propertyLinkCollection, ConverterContext converterContext) : base(propertyLinkCollection, converterContext)
    {
        Value = (propertyLinkCollection?.Value as LinkItemCollection)?.Select(l => new LinkItemNode(l.Href, l.Title, l.Target, l.Text)).ToList();
    }

    protected override IEnumerable<ContentApiModel> ExtractExpandedValue(CultureInfo language) => ContentModelReferenceFactory.Expand(Value?.Select(v => v.ContentLink), ConverterContext, language);
}

/// <summary>A block property: the block's own properties, converted one by one.</summary>
public class BlockPropertyModel : PropertyModel<IDictionary<string, object>, PropertyBlock>
{
    public BlockPropertyModel(PropertyBlock propertyBlock, ConverterContext converterContext) : base(propertyBlock, converterContext)
    {
        // The dictionary starts empty and nothing in this stub fills it, so Flatten gives an empty
        // map, whereas the content API's block model converts each property of the block into it.
        Properties = new Dictionary<string, object>();
        Value = Properties;
    }

    public IDictionary<string, object> Properties { get; set; }
    public string PropertyItemType => PropertyDataProperty?.BlockType.Name;
    public override object Flatten() => Properties.ToDictionary(p => p.Key, p => p.Value is IFlattenableProperty flattenable ? flattenable.Flatten() : p.Value);
}

public class GenericListPropertyModel<T> : PropertyModel
{
    public IList<T> Value { get; set; } = new List<T>();
    public IList<T> Values => Value;
    public override object GetValue() => Value;
}

public class SiteDefinitionModel
{
    public string Name { get; set; }
    public Guid Id { get; set; }
    public IEnumerable<ContentLanguageModel> Languages { get; set; } = [];
    public IEnumerable<HostDefinitionModel> Hosts { get; set; } = [];
    public IDictionary<string, ContentModelReference> ContentRoots { get; set; } = new Dictionary<string, ContentModelReference>();
}

public class HostDefinitionModel
{
    public string Name { get; set; }
    public string Type { get; set; }
    public ContentLanguageModel Language { get; set; }
}

/// <summary>Builds content references for models and expands them by loading and converting the content.</summary>
internal static class ContentModelReferenceFactory
{
    public static ContentModelReference Create(ContentReference reference, Guid? guid) =>
        ContentReference.IsNullOrEmpty(reference) ? null : new ContentModelReference { Id = reference.ID, WorkId = reference.WorkID, ProviderName = reference.ProviderName, GuidValue = guid };

    public static IEnumerable<ContentApiModel> Expand(IEnumerable<ContentModelReference> references, ConverterContext context, CultureInfo language)
    {
        var loader = ServiceLocator.Current.GetInstance<IContentLoader>();
        var converter = ServiceLocator.Current.GetInstance<IContentConverterResolver>();
        foreach (var reference in references ?? [])
        {
            if (reference?.Id == null) continue;
            if (loader.TryGet(new ContentReference(reference.Id.Value), language, out IContent content))
                yield return converter.Resolve(context).Convert(content, context);
        }
    }
}

public class XhtmlPropertyModel : PropertyModel<string, PropertyXhtmlString>
{
    public XhtmlPropertyModel(PropertyXhtmlString propertyXhtmlString, ConverterContext converterContext) : base(propertyXhtmlString, converterContext)
    {
        Value = (propertyXhtmlString?.Value as XhtmlString)?.ToHtmlString();
    }
}
