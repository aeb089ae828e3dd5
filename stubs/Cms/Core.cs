// Stand-in for the CMS host program: the EPiServer.Core types that the module calls.
using System.Globalization;
using EPiServer.Core.Html.StringParsing;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;

namespace EPiServer.Core;

public class ContentReference : IComparable
{
    /// <summary>
    /// Each read builds a new, writable empty reference, while EPiServer's EmptyReference is one
    /// shared static instance.
    /// </summary>
    public static ContentReference EmptyReference => new();
    public static ContentReference RootPage { get; set; } = new(1);
    public static ContentReference WasteBasket { get; set; } = new(2);
    public static ContentReference GlobalBlockFolder { get; set; } = new(3);
    public static ContentReference SelfReference => new(-1);
    /// <summary>
    /// StartPage here is a fixed, settable reference with ID 0, while in EPiServer it is read from
    /// the current site definition.
    /// </summary>
    public static ContentReference StartPage { get; set; } = new(0);

    public ContentReference() { }
    public ContentReference(int id) { ID = id; }
    public ContentReference(int id, int workId) : this(id) { WorkID = workId; }
    public ContentReference(int id, string providerName) : this(id) { ProviderName = providerName; }
    public ContentReference(int id, int workId, string providerName) : this(id, workId) { ProviderName = providerName; }

    public int ID { get; set; }
    public int WorkID { get; set; }
    public string ProviderName { get; set; }
    public bool IsExternalProvider => !string.IsNullOrEmpty(ProviderName);

    public static bool IsNullOrEmpty(ContentReference reference) => reference == null || reference.ID == 0 && reference.WorkID == 0 && reference.ProviderName == null;

    public ContentReference ToReferenceWithoutVersion() => new(ID, 0, ProviderName);

    public bool CompareToIgnoreWorkID(ContentReference other) => other != null && other.ID == ID && other.ProviderName == ProviderName;

    public static bool TryParse(string value, out ContentReference reference)
    {
        reference = null;
        var parts = (value ?? string.Empty).Split('_');
        if (!int.TryParse(parts[0], out var id)) return false;
        var workId = 0;
        if (parts.Length > 1 && parts[1].Length > 0 && !int.TryParse(parts[1], out workId)) return false;
        reference = new ContentReference(id, workId, parts.Length > 2 ? parts[2] : null);
        return true;
    }

    public static ContentReference Parse(string value) => TryParse(value, out var reference) ? reference : throw new FormatException(value);

    public override bool Equals(object obj) => obj is ContentReference other && other.ID == ID && other.WorkID == WorkID && other.ProviderName == ProviderName;
    public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName);
    public int CompareTo(object obj) => ID.CompareTo((obj as ContentReference)?.ID ?? 0);
    public static bool operator ==(ContentReference a, ContentReference b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ContentReference a, ContentReference b) => !(a == b);

    public override string ToString() => ID + (WorkID != 0 ? "_" + WorkID : string.Empty) + (ProviderName != null ? (WorkID == 0 ? "__" : "_") + ProviderName : string.Empty);
}

public class PageReference : ContentReference
{
    public PageReference() { }
    public PageReference(int id) : base(id) { }
    public PageReference(ContentReference reference) : base(reference.ID, reference.WorkID, reference.ProviderName) { }
}

[Flags]
public enum Weekday { None = 0, Monday = 1, Tuesday = 2, Wednesday = 4, Thursday = 8, Friday = 16, Saturday = 32, Sunday = 64 }

public enum VersionStatus { NotCreated, Rejected, CheckedOut, CheckedIn, PreviouslyPublished, Published, DelayedPublish, AwaitingApproval }

public interface IContentData
{
    PropertyDataCollection Property { get; }
    int ContentTypeID { get; set; }
}

public interface IRoutable
{
    string RouteSegment { get; set; }
}

public interface IContent : IContentData
{
    string Name { get; set; }
    ContentReference ContentLink { get; set; }
    ContentReference ParentLink { get; set; }
    Guid ContentGuid { get; set; }
    bool IsDeleted { get; set; }
}

public interface ILocalizable
{
    CultureInfo Language { get; set; }
    IEnumerable<CultureInfo> ExistingLanguages { get; set; }
    CultureInfo MasterLanguage { get; set; }
}

public interface ILocale
{
    CultureInfo Language { get; }
}

public interface IVersionable
{
    VersionStatus Status { get; set; }
    DateTime? StartPublish { get; set; }
    DateTime? StopPublish { get; set; }
    bool IsPendingPublish { get; set; }
}

public interface IChangeTrackable
{
    DateTime Created { get; set; }
    DateTime Changed { get; set; }
    DateTime Saved { get; set; }
    string CreatedBy { get; set; }
    string ChangedBy { get; set; }
}

public interface IContentMedia : IContent
{
    Blob BinaryData { get; set; }
    Uri BinaryDataContainer { get; }
    string MimeType { get; }
}

/// <summary>A piece of content held by the stand-in: its identity, language, version state and properties.</summary>
public abstract class ContentData : IContent, ILocalizable, IVersionable, IChangeTrackable, IReadOnly
{
    public PropertyDataCollection Property { get; } = new();
    public string Name { get; set; }
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
    public Guid ContentGuid { get; set; }
    public int ContentTypeID { get; set; }
    public bool IsDeleted { get; set; }
    public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
    public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = [];
    public CultureInfo MasterLanguage { get; set; }
    public string LanguageBranch => Language?.Name;
    public VersionStatus Status { get; set; }
    public DateTime? StartPublish { get; set; }
    public DateTime? StopPublish { get; set; }
    public bool IsPendingPublish { get; set; }
    public DateTime Created { get; set; }
    public DateTime Changed { get; set; }
    public DateTime Saved { get; set; }
    public string CreatedBy { get; set; }
    public string ChangedBy { get; set; }
    public bool IsReadOnly { get; private set; }

    public object this[string name]
    {
        get => Property[name]?.Value;
        set => Property[name].Value = value;
    }

    /// <summary>
    /// This only sets the flag. No setter in this stub checks it, so read-only content can still be
    /// changed, whereas EPiServer throws NotSupportedException on writes to read-only content.
    /// </summary>
    public void MakeReadOnly() => IsReadOnly = true;

    public virtual object CreateWritableClone()
    {
        var clone = (ContentData)MemberwiseClone();
        clone.IsReadOnly = false;
        typeof(ContentData).GetProperty(nameof(Property))!.GetBackingField()?.SetValue(clone, Property.Copy());
        return clone;
    }
}

internal static class BackingFieldExtensions
{
    public static System.Reflection.FieldInfo GetBackingField(this System.Reflection.PropertyInfo property) =>
        property.DeclaringType!.GetField($"<{property.Name}>k__BackingField", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
}

public class PageData : ContentData, IRoutable
{
    public PageReference PageLink => new(ContentLink);
    public string ExternalURL { get; set; }
    public string URLSegment { get; set; }
    public string RouteSegment { get => URLSegment; set => URLSegment = value; }
    public int SortIndex { get; set; }
}

public class BlockData : ContentData { }

public class MediaData : ContentData, IContentMedia
{
    public Blob BinaryData { get; set; }
    public Uri BinaryDataContainer => new($"epi.fx.blob://default/{ContentGuid:N}");
    /// <summary>
    /// Any content with binary data reports application/octet-stream here, while EPiServer's
    /// MediaData derives the MIME type from the extension of the file name.
    /// </summary>
    public virtual string MimeType => BinaryData == null ? null : "application/octet-stream";
    public Blob Thumbnail { get; set; }
}

public class ContentFolder : ContentData { }

public enum PropertyDataType { Boolean, Number, FloatNumber, PageType, PageReference, Date, String, LongString, Category, LinkCollection, ContentReference, Block, Json }

public abstract class PropertyData : IReadOnly
{
    public string Name { get; set; }
    public int PropertyDefinitionID { get; set; }
    public bool IsLanguageSpecific { get; set; }
    public bool IsModified { get; set; }
    /// <summary>True for the built-in properties that hold content metadata rather than editor data.</summary>
    public bool IsMetaData { get; set; }
    public bool IsReadOnly { get; private set; }
    public virtual bool IsNull => Value == null;
    public abstract object Value { get; set; }
    public abstract PropertyDataType Type { get; }
    public abstract Type PropertyValueType { get; }
    public string TypeName => GetType().Name;
    public abstract void ParseToSelf(string value);
    protected abstract void SetDefaultValue();
    public void MakeReadOnly() => IsReadOnly = true;
    /// <summary>
    /// MemberwiseClone copies IsReadOnly, so a clone of a read-only property is still marked
    /// read-only, unlike EPiServer's CreateWritableClone, which returns a writable copy.
    /// </summary>
    public virtual PropertyData CreateWritableClone() => (PropertyData)MemberwiseClone();
    object IReadOnly.CreateWritableClone() => CreateWritableClone();
    public virtual PropertyData Copy() => (PropertyData)MemberwiseClone();
    public override string ToString() => Value?.ToString() ?? string.Empty;
}

/// <summary>A property that holds one value of type <typeparamref name="T"/>.</summary>
public abstract class PropertyData<T> : PropertyData
{
    private object _value;
    public override object Value { get => _value; set { _value = value; IsModified = true; } }
    public override Type PropertyValueType => typeof(T);
    protected override void SetDefaultValue() => _value = default(T);
}

public class PropertyString : PropertyData<string>
{
    public PropertyString() { }
    public PropertyString(string value) { Value = value; }
    public override PropertyDataType Type => PropertyDataType.String;
    public override void ParseToSelf(string value) => Value = value;
}

public class PropertyLongString : PropertyData<string>
{
    public PropertyLongString() { }
    public PropertyLongString(string value) { Value = value; }
    public override PropertyDataType Type => PropertyDataType.LongString;
    public override void ParseToSelf(string value) => Value = value;
}

public class PropertyNumber : PropertyData<int>
{
    public override PropertyDataType Type => PropertyDataType.Number;
    public override void ParseToSelf(string value) => Value = int.Parse(value, CultureInfo.InvariantCulture);
}

public class PropertyBoolean : PropertyData<bool>
{
    public override PropertyDataType Type => PropertyDataType.Boolean;
    public override void ParseToSelf(string value) => Value = bool.Parse(value);
}

public class PropertyDate : PropertyData<DateTime>
{
    public override PropertyDataType Type => PropertyDataType.Date;
    public override void ParseToSelf(string value) => Value = DateTime.Parse(value, CultureInfo.InvariantCulture);
}

public class PropertyXhtmlString : PropertyData<XhtmlString>
{
    public XhtmlString XhtmlString { get => Value as XhtmlString; set => Value = value; }
    public PropertyXhtmlString() { }
    public PropertyXhtmlString(string value) { Value = new XhtmlString(value); }
    public override PropertyDataType Type => PropertyDataType.LongString;
    public override void ParseToSelf(string value) => Value = new XhtmlString(value);
}

public class PropertyContentReference : PropertyData<ContentReference>
{
    public PropertyContentReference() { }
    public PropertyContentReference(ContentReference value) { Value = value; }
    public ContentReference ContentLink { get => Value as ContentReference; set => Value = value; }
    public override PropertyDataType Type => PropertyDataType.ContentReference;
    public override void ParseToSelf(string value) => Value = ContentReference.Parse(value);
}

public class PropertyPageReference : PropertyContentReference
{
    public PropertyPageReference() { }
    public PropertyPageReference(ContentReference value) : base(value) { }
    public override Type PropertyValueType => typeof(PageReference);
    public override PropertyDataType Type => PropertyDataType.PageReference;
    public override void ParseToSelf(string value) => Value = ContentReference.Parse(value);
}

public class PropertyContentReferenceList : PropertyData<IList<ContentReference>>
{
    public override PropertyDataType Type => PropertyDataType.LongString;
    public override void ParseToSelf(string value) => Value = value.Split(',').Select(ContentReference.Parse).ToList();
}

public interface IPropertyBlock
{
    int BlockPropertyDefinitionTypeID { get; set; }
    BlockData Block { get; }
    Type BlockType { get; }
}

public class PropertyBlock : PropertyData<BlockData>, IPropertyBlock
{
    public int BlockPropertyDefinitionTypeID { get; set; }
    public BlockData Block => Value as BlockData;
    public virtual Type BlockType => Block?.GetType() ?? typeof(BlockData);
    public override PropertyDataType Type => PropertyDataType.Block;
    public override void ParseToSelf(string value) => throw new NotSupportedException("A block is not parsed from text.");
}

public class PropertyBlock<T> : PropertyBlock where T : BlockData
{
    public override Type BlockType => typeof(T);
}

/// <summary>The properties of one content item, by name.</summary>
public class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly List<PropertyData> _properties = [];

    public PropertyData this[string name] => _properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    public PropertyData this[int index] => _properties[index];
    public int Count => _properties.Count;
    public void Add(PropertyData property) => _properties.Add(property);
    public void Add(string name, PropertyData property) { property.Name = name; Add(property); }
    public bool Contains(string name) => this[name] != null;
    public bool Remove(string name) => _properties.RemoveAll(p => p.Name == name) > 0;
    public PropertyData Get(string name) => this[name];
    public IEnumerable<string> Keys => _properties.Select(p => p.Name).ToList();
    public void Set(string name, PropertyData property)
    {
        property.Name = name;
        var index = _properties.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0) _properties.Add(property); else _properties[index] = property;
    }
    public PropertyDataCollection Copy()
    {
        var copy = new PropertyDataCollection();
        foreach (var property in _properties) copy.Add(property.Copy());
        return copy;
    }
    public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A list property: its items, of one type.</summary>
public class PropertyCollection : PropertyData
{
    private readonly PropertyDataType _type;

    public PropertyCollection() : this(PropertyDataType.LongString, null) { }
    public PropertyCollection(PropertyDataType type, System.Collections.IEnumerable values)
    {
        _type = type;
        Value = values?.Cast<object>().ToList();
    }

    public override object Value { get; set; }
    public IList<object> ListValues => (Value as System.Collections.IEnumerable)?.Cast<object>().ToList();
    public override PropertyDataType Type => _type;
    public override Type PropertyValueType => typeof(IList<object>);
    public override void ParseToSelf(string value) => Value = value.Split(',').Cast<object>().ToList();
    protected override void SetDefaultValue() => Value = null;
    public override PropertyData CreateWritableClone()
    {
        var clone = (PropertyCollection)MemberwiseClone();
        clone.Value = ListValues;
        return clone;
    }
}

public class PropertyCollection<T> : PropertyCollection
{
    public PropertyCollection() { }
    public PropertyCollection(PropertyDataType type, IEnumerable<T> values) : base(type, values) { Value = values?.ToList(); }
    public override Type PropertyValueType => typeof(IList<T>);
}

public class ContentArea : IReadOnly
{
    public IList<ContentAreaItem> Items { get; } = new List<ContentAreaItem>();
    public IEnumerable<ContentFragment> Fragments => Items.Select(i => new ContentFragment { ContentLink = i.ContentLink, ContentGuid = i.ContentGuid, RenderSettings = i.RenderSettings, AllowedRoles = i.AllowedRoles });
    public int Count => Items.Count;
    /// <summary>
    /// This is always false and there is no MakeReadOnly, while EPiServer's ContentArea can be made
    /// read-only, after which it rejects changes.
    /// </summary>
    public bool IsReadOnly => false;
    public object CreateWritableClone()
    {
        var clone = new ContentArea();
        foreach (var item in Items) clone.Items.Add(item);
        return clone;
    }
}

public class ContentAreaItem
{
    public ContentAreaItem() { }
    public ContentAreaItem(ContentFragment fragment)
    {
        ContentLink = fragment.ContentLink;
        ContentGuid = fragment.ContentGuid;
        RenderSettings = fragment.RenderSettings;
        AllowedRoles = fragment.AllowedRoles;
    }

    public ContentReference ContentLink { get; set; }
    public Guid ContentGuid { get; set; }
    public IDictionary<string, object> RenderSettings { get; set; } = new Dictionary<string, object>();
    public IEnumerable<string> AllowedRoles { get; set; }
    public BlockData InlineBlock { get; set; }
    public ContentAreaItem CreateWritableClone() => (ContentAreaItem)MemberwiseClone();
}

/// <summary>Rich text: the HTML text and the content fragments it embeds.</summary>
public class XhtmlString
{
    public XhtmlString() : this(string.Empty) { }
    /// <summary>
    /// The whole HTML becomes a single static fragment, so content embedded in the markup never
    /// shows up as a ContentFragment in Fragments, whereas EPiServer parses the string into static
    /// and content fragments.
    /// </summary>
    public XhtmlString(string html) { Fragments = new List<IStringFragment> { new StaticFragment(html ?? string.Empty) }; }

    public IList<IStringFragment> Fragments { get; private set; }
    public bool IsEmpty => string.IsNullOrEmpty(ToHtmlString());
    public string ToHtmlString() => string.Concat(Fragments.Select(f => f.InternalFormat));
    public XhtmlString CreateWritableClone() => new() { Fragments = Fragments.ToList() };
    public override string ToString() => ToHtmlString();
}

public class ContentEventArgs : EventArgs
{
    public ContentEventArgs() { }
    public ContentEventArgs(ContentReference contentLink) { ContentLink = contentLink; }
    public ContentEventArgs(IContent content) : this(content?.ContentLink) { Content = content; }

    public IContent Content { get; set; }
    public ContentReference ContentLink { get; set; }
    public ContentReference TargetLink { get; set; }
    public bool CancelAction { get; set; }
    public string CancelReason { get; set; }
    public System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
}

public class MoveContentEventArgs : ContentEventArgs
{
    public ContentReference OriginalParent { get; set; }
    public IEnumerable<ContentReference> Descendents { get; set; } = [];
}

public class DeleteContentEventArgs : ContentEventArgs
{
    public IEnumerable<ContentReference> DeletedDescendents { get; set; } = [];
}

public class SaveContentEventArgs : ContentEventArgs
{
    public SaveContentEventArgs(IContent content, SaveAction action) : base(content) { Action = action; }
    public SaveAction Action { get; set; }
    public StatusTransition Transition { get; set; }
}

public class ContentLanguageEventArgs : ContentEventArgs
{
    public ContentLanguageEventArgs(ContentReference contentLink, CultureInfo language) : base(contentLink) { Language = language; }
    public CultureInfo Language { get; }
}

public class StatusTransition
{
    public StatusTransition(VersionStatus currentStatus, VersionStatus nextStatus) { CurrentStatus = currentStatus; NextStatus = nextStatus; }
    public VersionStatus CurrentStatus { get; }
    public VersionStatus NextStatus { get; }
}

public class ConvertedPageEventArgs : EventArgs
{
    public ContentReference PageLink { get; set; }
    public PageType FromPageType { get; set; }
    public PageType ToPageType { get; set; }
    public bool Recursive { get; set; }
}

[Flags]
public enum SaveAction { None = 0, Save = 1, CheckIn = 2, Publish = 3, Reject = 4, CheckOut = 5, RequestApproval = 6, Schedule = 7, ActionMask = 0xF, ForceNewVersion = 0x100, ForceCurrentVersion = 0x200, SkipValidation = 0x400, Default = Save }

/// <summary>The content events that the stand-in's repository raises.</summary>
public interface IContentEvents
{
    event EventHandler<ContentEventArgs> SavedContent;
    event EventHandler<ContentEventArgs> PublishingContent;
    event EventHandler<ContentEventArgs> PublishedContent;
    event EventHandler<ContentEventArgs> CheckedInContent;
    event EventHandler<ContentEventArgs> CheckedOutContent;
    event EventHandler<ContentEventArgs> RequestedApproval;
    event EventHandler<ContentEventArgs> RejectedContent;
    event EventHandler<ContentEventArgs> MovedContent;
    event EventHandler<DeleteContentEventArgs> DeletingContent;
    event EventHandler<DeleteContentEventArgs> DeletedContent;
    event EventHandler<ContentEventArgs> DeletingContentVersion;
    event EventHandler<ContentEventArgs> DeletedContentVersion;
    event EventHandler<ContentEventArgs> DeletingContentLanguage;
    event EventHandler<ContentEventArgs> DeletedContentLanguage;
    event EventHandler<ContentEventArgs> CreatedContentLanguage;
}

public class ContentVersion
{
    public ContentVersion(ContentReference contentLink, string name, VersionStatus status, DateTime saved, string savedBy, string statusChangedBy, int id, string languageBranch, bool isMasterLanguageBranch, bool isCommonDraft)
    {
        ContentLink = contentLink;
        Name = name;
        Status = status;
        Saved = saved;
        SavedBy = savedBy;
        StatusChangedBy = statusChangedBy;
        ID = id;
        LanguageBranch = languageBranch;
        IsMasterLanguageBranch = isMasterLanguageBranch;
        IsCommonDraft = isCommonDraft;
    }

    public ContentReference ContentLink { get; }
    public string Name { get; }
    public VersionStatus Status { get; }
    public DateTime Saved { get; }
    public string SavedBy { get; }
    public string StatusChangedBy { get; }
    public int ID { get; }
    public string LanguageBranch { get; }
    public bool IsMasterLanguageBranch { get; }
    public bool IsCommonDraft { get; }
}

public class VersionFilter
{
    public ContentReference ContentLink { get; set; }
    public IEnumerable<CultureInfo> Languages { get; set; }
    public IEnumerable<VersionStatus> Statuses { get; set; }
}

public interface IContentVersionRepository
{
    IEnumerable<ContentVersion> List(ContentReference contentLink);
    IEnumerable<ContentVersion> List(ContentReference contentLink, string languageBranch);
    IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount);
    ContentVersion Load(ContentReference contentLink);
    ContentVersion LoadCommonDraft(ContentReference contentLink, string languageBranch);
    ContentVersion LoadPublished(ContentReference contentLink, string languageBranch);
}

public interface IContentProvider
{
    string ProviderKey { get; }
}

public interface IContentProviderManager
{
    ContentProviderMap ProviderMap { get; }
    bool IsWastebasket(ContentReference contentLink);
    IContentProvider GetProvider(ContentReference contentLink);
}

public interface IPublishedStateAssessor
{
    bool IsPublished(IContent content);
    bool IsPublished(IContent content, PublishedStateCondition condition);
}

[Flags]
public enum PublishedStateCondition { None = 0, IgnoreSchedule = 1, IgnoreStatus = 2 }

public interface IContentLanguageAccessor
{
    CultureInfo Language { get; set; }
}

public class LanguageSelector
{
    public LanguageSelector(string language) { Language = language == null ? null : CultureInfo.GetCultureInfo(language); }
    public CultureInfo Language { get; }
    /// <summary>
    /// This gives a selector with no language, while EPiServer's AutoDetect takes the language from
    /// the current request context.
    /// </summary>
    public static LanguageSelector AutoDetect() => new(null);
    /// <summary>
    /// The masterLanguage argument is ignored and the selector carries no fallback, while
    /// EPiServer's fallback selector lets loading fall back to other languages, and to the master
    /// language when masterLanguage is true.
    /// </summary>
    public static LanguageSelector Fallback(string language, bool masterLanguage) => new(language);
}

public class LoaderOptions : List<object>
{
    public LoaderOptions Add<T>(T option) { base.Add(option); return this; }
    public T Get<T>() => this.OfType<T>().FirstOrDefault();
}

public class LanguageLoaderOption
{
    public CultureInfo Language { get; set; }
    public LanguageBehaviour FallbackBehaviour { get; set; }
    public static LanguageLoaderOption Specific(CultureInfo language) => new() { Language = language };
    public static LanguageLoaderOption Fallback(CultureInfo language = null) => new() { Language = language, FallbackBehaviour = LanguageBehaviour.Fallback };
    public static LanguageLoaderOption FallbackWithMaster(CultureInfo language = null) => new() { Language = language, FallbackBehaviour = LanguageBehaviour.FallbackWithMaster };
}

[Flags]
public enum LanguageBehaviour { None = 0, Fallback = 1, FallbackWithMaster = 3 }

public class ContentNotFoundException : Exception
{
    public ContentNotFoundException(ContentReference contentLink) : base($"Content with id {contentLink} was not found") { ContentLink = contentLink; }
    public ContentReference ContentLink { get; }
}

public class ContentProviderNotFoundException : Exception
{
    public ContentProviderNotFoundException(string providerName) : base($"No content provider named {providerName}") { }
}

public static class ContentExtensions
{
    public static bool IsMasterLanguageBranch(this IContent content) =>
        content is not ILocalizable localizable || localizable.MasterLanguage == null || Equals(localizable.Language, localizable.MasterLanguage);

}

public enum PageShortcutType { Normal, Shortcut, External, Inactive, FetchData }

public class PropertyLinkType : PropertyData<PageShortcutType>
{
    public PageShortcutType Link => Value is PageShortcutType type ? type : PageShortcutType.Normal;
    public override PropertyDataType Type => PropertyDataType.Number;
    public override void ParseToSelf(string value) => Value = Enum.Parse<PageShortcutType>(value);
}

/// <summary>Compares content references, with or without their version.</summary>
public sealed class ContentReferenceComparer : IEqualityComparer<ContentReference>
{
    private readonly bool _ignoreVersion;
    private ContentReferenceComparer(bool ignoreVersion) { _ignoreVersion = ignoreVersion; }

    public static ContentReferenceComparer Default { get; } = new(false);
    public static ContentReferenceComparer IgnoreVersion { get; } = new(true);

    public bool Equals(ContentReference x, ContentReference y) => x is null ? y is null : _ignoreVersion ? x.CompareToIgnoreWorkID(y) : x.Equals(y);
    public int GetHashCode(ContentReference obj) => _ignoreVersion ? HashCode.Combine(obj.ID, obj.ProviderName) : obj.GetHashCode();
}

/// <summary>Where content comes from; the stand-in has one provider over its repository.</summary>
public class ContentProvider
{
    public ContentProvider(string name) { Name = name; }
    public string Name { get; }
    public string ProviderKey => Name;

    public virtual IEnumerable<GetChildrenReferenceResult> GetChildrenReferences<T>(ContentReference contentLink, string languageId, int startIndex, int maxRows) where T : IContentData =>
        ServiceLocation.ServiceLocator.Current.GetInstance<IContentLoader>().GetChildren<IContent>(contentLink)
            .Select(c => new GetChildrenReferenceResult { ContentLink = c.ContentLink, ModelType = c.GetType() });
}

public class GetChildrenReferenceResult
{
    public ContentReference ContentLink { get; set; }
    public Type ModelType { get; set; }
    public bool IsLeafNode { get; set; }
}

public class ContentProviderMap
{
    private readonly Dictionary<string, ContentProvider> _providers = new() { [string.Empty] = new ContentProvider("default") };
    public ContentProvider GetProvider(ContentReference contentLink) =>
        _providers.TryGetValue(contentLink?.ProviderName ?? string.Empty, out var provider) ? provider : throw new ContentProviderNotFoundException(contentLink?.ProviderName);
}
