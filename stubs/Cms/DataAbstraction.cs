// Stand-in for the CMS host program: the EPiServer.DataAbstraction types that the module calls.
using System.Globalization;
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

/// <summary>A content type: its name, model class and property definitions.</summary>
public class ContentType
{
    public int ID { get; set; }
    public Guid GUID { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    /// <summary>
    /// Returns DisplayName, or Name when that is null, without any translation, whereas the CMS
    /// looks the name up through its localization service.
    /// </summary>
    public string LocalizedName => DisplayName ?? Name;
    public string Description { get; set; }
    public int SortOrder { get; set; }
    public Type ModelType { get; set; }
    public string ModelTypeString => ModelType?.AssemblyQualifiedName;
    public ContentTypeBase Base { get; set; }
    public bool IsAvailable { get; set; } = true;
    public PropertyDefinitionCollection PropertyDefinitions { get; } = new();
    public DateTime Saved { get; set; }
}

/// <summary>The base kind of a content type (Page, Block, Media, Folder, ...), compared by name.</summary>
public readonly record struct ContentTypeBase(string Name)
{
    public static readonly ContentTypeBase Undefined = new(string.Empty);
    public static readonly ContentTypeBase Page = new("Page");
    public static readonly ContentTypeBase Block = new("Block");
    public static readonly ContentTypeBase Media = new("Media");
    public static readonly ContentTypeBase Image = new("Image");
    public static readonly ContentTypeBase Video = new("Video");
    public static readonly ContentTypeBase Folder = new("Folder");
    public override string ToString() => Name;
}

public class PageType : ContentType { public PageType() { Base = ContentTypeBase.Page; } }
public class BlockType : ContentType { public BlockType() { Base = ContentTypeBase.Block; } }

public class PropertyDefinitionType
{
    public int ID { get; set; }
    public string Name { get; set; }
    public PropertyDataType DataType { get; set; }
    public Type DefinitionType { get; set; }
    public string TypeName => DefinitionType?.FullName;
}

public enum PropertyDefinitionKind { Value, List }

public class BlockPropertyDefinitionType : PropertyDefinitionType
{
    public Type BlockType { get; set; }
}

public class PropertyDefinition
{
    public PropertyDefinitionKind Kind { get; set; }
    public int ID { get; set; }
    public int ContentTypeID { get; set; }
    public string Name { get; set; }
    public string EditCaption { get; set; }
    public string HelpText { get; set; }
    public PropertyDefinitionType Type { get; set; }
    public bool LanguageSpecific { get; set; }
    public bool Searchable { get; set; }
    public bool Required { get; set; }
    public bool DisplayEditUI { get; set; } = true;
    public bool ExistsOnModel { get; set; } = true;
    public int FieldOrder { get; set; }
    public string TabName { get; set; }
}

public class PropertyDefinitionCollection : List<PropertyDefinition> { }

public interface IContentTypeRepository
{
    ContentType Load(int id);
    ContentType Load(Guid guid);
    ContentType Load(string name);
    ContentType Load(Type modelType);
    IEnumerable<ContentType> List();
    void Save(ContentType contentType);
    void Delete(ContentType contentType);
}

public interface IContentTypeRepository<T> : IContentTypeRepository where T : ContentType
{
    new T Load(int id);
    new IEnumerable<T> List();
}

public class ContentTypeEventArgs : EventArgs
{
    public ContentTypeEventArgs(ContentType contentType) { ContentType = contentType; }
    public ContentType ContentType { get; }
}

public class LanguageBranch
{
    public LanguageBranch() { }
    public LanguageBranch(CultureInfo culture) { Culture = culture; LanguageID = culture.Name; Name = culture.EnglishName; }
    public int ID { get; set; }
    public string LanguageID { get; set; }
    public string Name { get; set; }
    public CultureInfo Culture { get; set; }
    public bool Enabled { get; set; } = true;
    public int SortIndex { get; set; }
    public string DisplayName => Name;
    /// <summary>
    /// The branch in this stub never becomes read-only, so a loaded one can be changed directly,
    /// unlike the CMS, which locks loaded branches. This clone is shallow: the copy shares the same
    /// CultureInfo.
    /// </summary>
    public LanguageBranch CreateWritableClone() => (LanguageBranch)MemberwiseClone();
}

public interface ILanguageBranchRepository
{
    LanguageBranch Load(int id);
    LanguageBranch Load(CultureInfo culture);
    IList<LanguageBranch> ListAll();
    IList<LanguageBranch> ListEnabled();
    LanguageBranch LoadFirstEnabledBranch();
    void Save(LanguageBranch languageBranch);
    void Delete(int languageBranchId);
}

public interface IContentSecurityRepository
{
    EPiServer.Security.IContentSecurityDescriptor Get(ContentReference contentLink);
    void Save(ContentReference contentLink, EPiServer.Security.IContentSecurityDescriptor descriptor, EPiServer.Security.SecuritySaveType saveType);
    event EventHandler<ContentSecurityEventArg> ContentSecuritySaved;
}

public class ContentSecurityEventArg : EventArgs
{
    public ContentSecurityEventArg(ContentReference contentLink) { ContentLink = contentLink; }
    public ContentReference ContentLink { get; }
}

public enum ReferenceType { PageLinkReference, ExternalReference, ImageReference }

public class ReferenceInformation
{
    public ContentReference OwnerID { get; set; }
    public ContentReference ReferencedID { get; set; }
    public string OwnerLanguage { get; set; }
    public string OwnerName { get; set; }
    public int ReferenceType { get; set; }
}

public interface IContentSoftLinkRepository
{
    IList<SoftLink> Load(ContentReference contentLink, bool reversed = false);
}

public class SoftLink
{
    public PropertyDefinition OwnerPropertyDefinition { get; set; }
    public ContentReference OwnerContentLink { get; set; }
    public ContentReference ReferencedContentLink { get; set; }
}

public enum ProjectStatus { Active, InReview, DelayPublished, Published }

public class Project
{
    public int ID { get; set; }
    public string Name { get; set; }
    public ProjectStatus Status { get; set; }
}

public class ProjectEventArgs : EventArgs
{
    public ProjectEventArgs(Project project) { Project = project; }
    public Project Project { get; }
}

/// <summary>Events the CMS raises on its repositories; the stand-in's repositories raise them.</summary>
public static class ProjectRepository
{
    public static event EventHandler<ProjectEventArgs> ProjectSaved;
    internal static void OnProjectSaved(Project project) => ProjectSaved?.Invoke(null, new ProjectEventArgs(project));
}

public class RepositoryEventArgs : EventArgs
{
    public RepositoryEventArgs(object item) { Item = item; }
    public object Item { get; }
}

public static class ContentTypeRepository
{
    public static event EventHandler<ContentTypeEventArgs> ContentTypeSaved;
    public static event EventHandler<ContentTypeEventArgs> ContentTypeDeleted;
    internal static void OnSaved(ContentType contentType) => ContentTypeSaved?.Invoke(null, new ContentTypeEventArgs(contentType));
    internal static void OnDeleted(ContentType contentType) => ContentTypeDeleted?.Invoke(null, new ContentTypeEventArgs(contentType));
}

public static class PropertyDefinitionRepository
{
    public static event EventHandler<EventArgs> PropertyDefinitionSaved;
    internal static void OnSaved(PropertyDefinition definition) => PropertyDefinitionSaved?.Invoke(null, new RepositoryEventArgs(definition));
}

public static class PageTypeConverter
{
    public static event EventHandler<ConvertedPageEventArgs> PagesConverted;
    internal static void OnPagesConverted(ConvertedPageEventArgs args) => PagesConverted?.Invoke(null, args);
}

public interface IScheduledJobRepository
{
    ScheduledJob Get(Guid id);

    IEnumerable<ScheduledJob> List();

    void Save(ScheduledJob job);
}

public class ScheduledJob
{
    public Guid ID { get; set; }

    public string Name { get; set; }

    public string TypeName { get; set; }

    public string AssemblyName { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsRunning { get; set; }

    public DateTime NextExecution { get; set; }

    public DateTime LastExecution { get; set; }

    public string CurrentStatusMessage { get; set; }

    public string LastExecutionMessage { get; set; }

    public bool HasLastExecutionFailed { get; set; }
}
