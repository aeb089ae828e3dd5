// Stand-in for the CMS host program: the content database, in memory. Content, its versions and
// languages, content types, language branches and site definitions are kept here; saving,
// publishing, moving and deleting raise the content events and record change-log activities.
using System.Globalization;
using System.Security.Principal;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Security;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace EPiServer;

internal sealed class InMemoryContentStore(IActivityRepository activityRepository) :
    IContentRepository, IContentEvents, IContentVersionRepository, IContentProviderManager, IPublishedStateAssessor,
    IContentTypeRepository<ContentType>, IContentTypeRepository<PageType>, IContentTypeRepository<BlockType>, ILanguageBranchRepository,
    ISiteDefinitionRepository, ISiteDefinitionResolver, ISiteDefinitionEvents, IPermanentLinkMapper, IUrlResolver,
    IContentSecurityRepository, IContentSoftLinkRepository, IContentAccessEvaluator, IPrincipalAccessor, ITemplateResolver, IContentLanguageAccessor,
    EPiServer.Core.Routing.IContentUrlGeneratorEvents
{
    private readonly object _lock = new();
    // The system content every site has: the root page, the recycle bin and the global block folder.
    private readonly List<ContentData> _versions =
    [
        SystemContent<PageData>(ContentReference.RootPage, "Root"),
        SystemContent<PageData>(ContentReference.WasteBasket, "Recycle Bin"),
        SystemContent<ContentFolder>(ContentReference.GlobalBlockFolder, "For All Sites")
    ];
    private readonly List<ContentType> _contentTypes =
    [
        new PageType { ID = 1, Name = "SysRoot", ModelType = typeof(PageData) },
        new PageType { ID = 2, Name = "SysRecycleBin", ModelType = typeof(PageData) },
        new ContentType { ID = 3, Name = "SysContentFolder", Base = ContentTypeBase.Folder, ModelType = typeof(ContentFolder) }
    ];
    private readonly List<LanguageBranch> _languages = [];
    private readonly List<SiteDefinition> _sites = [];
    private readonly Dictionary<int, ContentAccessControlList> _acls = new();
    private int _nextId = 10;
    private int _nextWorkId = 4;

    private static T SystemContent<T>(ContentReference link, string name) where T : ContentData, new() => new()
    {
        ContentLink = new(link.ID, link.ID), ParentLink = link == ContentReference.RootPage ? ContentReference.EmptyReference : ContentReference.RootPage,
        Name = name, ContentTypeID = link.ID, ContentGuid = Guid.NewGuid(), Status = VersionStatus.Published, MasterLanguage = CultureInfo.InvariantCulture
    };

    // ---- loading ----

    private ContentData Find(ContentReference link, CultureInfo language)
    {
        lock (_lock)
        {
            var all = _versions.Where(v => v.ContentLink.ID == link.ID && (!v.IsDeleted || link.WorkID != 0)).ToList();
            if (link.WorkID != 0) return all.FirstOrDefault(v => v.ContentLink.WorkID == link.WorkID);
            var current = all.Where(v => v.Status == VersionStatus.Published).ToList();
            if (current.Count == 0) current = all.GroupBy(v => v.LanguageBranch).Select(g => g.Last()).ToList();
            return language == null || Equals(language, CultureInfo.InvariantCulture)
                ? current.FirstOrDefault(v => Equals(v.Language, v.MasterLanguage)) ?? current.FirstOrDefault()
                : current.FirstOrDefault(v => v.Language.Name == language.Name) ?? current.FirstOrDefault(v => Equals(v.Language, CultureInfo.InvariantCulture));
        }
    }

    private T Load<T>(ContentReference link, CultureInfo language) where T : IContentData =>
        !ContentReference.IsNullOrEmpty(link) && Find(link, language) is { } found && Clone(found) is T typed ? typed : default;

    private static ContentData Clone(ContentData content)
    {
        var clone = (ContentData)content.CreateWritableClone();
        clone.MakeReadOnly();
        return clone;
    }

    private ContentReference ByGuid(Guid guid)
    {
        lock (_lock) return _versions.FirstOrDefault(v => v.ContentGuid == guid)?.ContentLink.ToReferenceWithoutVersion();
    }

    public T Get<T>(ContentReference contentLink) where T : IContentData => Get<T>(contentLink, (CultureInfo)null);
    public T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData =>
        TryGet(contentLink, language, out T content) ? content : throw new ContentNotFoundException(contentLink);
    public T Get<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData => Get<T>(contentLink, settings?.Get<LanguageLoaderOption>()?.Language);
    public T Get<T>(Guid contentGuid) where T : IContentData => Get<T>(ByGuid(contentGuid));
    public T Get<T>(Guid contentGuid, CultureInfo language) where T : IContentData => Get<T>(ByGuid(contentGuid), language);
    public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData => TryGet(contentLink, (CultureInfo)null, out content);
    public bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData
    {
        content = Load<T>(contentLink, language);
        return content != null;
    }
    public bool TryGet<T>(ContentReference contentLink, LoaderOptions settings, out T content) where T : IContentData =>
        TryGet(contentLink, settings?.Get<LanguageLoaderOption>()?.Language, out content);
    public bool TryGet<T>(Guid contentGuid, out T content) where T : IContentData => TryGet(ByGuid(contentGuid), out content);
    public bool TryGet<T>(Guid contentGuid, CultureInfo language, out T content) where T : IContentData => TryGet(ByGuid(contentGuid), language, out content);
    public bool TryGet<T>(Guid contentGuid, LoaderOptions settings, out T content) where T : IContentData => TryGet(ByGuid(contentGuid), settings, out content);

    private List<ContentReference> ChildLinks(ContentReference parent)
    {
        lock (_lock) return _versions.Where(v => !v.IsDeleted && v.ParentLink.CompareToIgnoreWorkID(parent)).Select(v => v.ContentLink.ToReferenceWithoutVersion()).Distinct().ToList();
    }

    public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData => GetChildren<T>(contentLink, null);
    public IEnumerable<T> GetChildren<T>(ContentReference contentLink, CultureInfo language) where T : IContentData =>
        ChildLinks(contentLink).Select(l => Load<T>(l, language)).Where(c => c != null).ToList();

    public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink) =>
        ChildLinks(contentLink).SelectMany(c => new[] { c }.Concat(GetDescendents(c))).ToList();

    public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
    {
        var ancestors = new List<IContent>();
        for (var content = Load<IContent>(contentLink, null); content != null && !ContentReference.IsNullOrEmpty(content.ParentLink);)
        {
            content = Load<IContent>(content.ParentLink, null);
            if (content != null) ancestors.Add(content);
        }
        return ancestors;
    }

    public IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, CultureInfo language) =>
        contentLinks.Select(l => Load<IContent>(l, language)).Where(c => c != null).ToList();
    public IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LoaderOptions settings) =>
        GetItems(contentLinks, settings?.Get<LanguageLoaderOption>()?.Language);

    // ---- saving ----

    public T GetDefault<T>(ContentReference parentLink) where T : IContentData => GetDefault<T>(parentLink, Load(typeof(T))?.ID ?? 0);
    public T GetDefault<T>(ContentReference parentLink, CultureInfo language) where T : IContentData
    {
        var content = GetDefault<T>(parentLink);
        if (content is ContentData data) data.Language = language;
        return content;
    }
    public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData
    {
        var contentType = Load(contentTypeID);
        var content = (ContentData)Activator.CreateInstance(contentType?.ModelType ?? typeof(T));
        content.ContentTypeID = contentTypeID;
        content.ParentLink = parentLink;
        content.ContentGuid = Guid.NewGuid();
        content.Language = content.MasterLanguage = _languages.FirstOrDefault()?.Culture ?? CultureInfo.GetCultureInfo("en");
        foreach (var definition in contentType?.PropertyDefinitions ?? [])
        {
            if (definition.Type?.DefinitionType != null && content.Property[definition.Name] == null)
            {
                var property = (PropertyData)Activator.CreateInstance(definition.Type.DefinitionType);
                content.Property.Add(definition.Name, property);
            }
        }
        return (T)(object)content;
    }

    public ContentReference Save(IContent content, SaveAction action) => Save(content, action, AccessLevel.Edit);

    public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
    {
        var version = (ContentData)((IReadOnly)content).CreateWritableClone();
        var status = (action & SaveAction.ActionMask) switch
        {
            SaveAction.Publish => VersionStatus.Published,
            SaveAction.CheckIn => VersionStatus.CheckedIn,
            SaveAction.RequestApproval => VersionStatus.AwaitingApproval,
            SaveAction.Reject => VersionStatus.Rejected,
            SaveAction.Schedule => VersionStatus.DelayedPublish,
            _ => VersionStatus.CheckedOut
        };
        bool isNewContent, isNewLanguage;
        VersionStatus? previousStatus;
        lock (_lock)
        {
            isNewContent = ContentReference.IsNullOrEmpty(version.ContentLink);
            var id = isNewContent ? _nextId++ : version.ContentLink.ID;
            isNewLanguage = !_versions.Any(v => v.ContentLink.ID == id && v.LanguageBranch == version.LanguageBranch);
            previousStatus = _versions.LastOrDefault(v => v.ContentLink.ID == id && v.LanguageBranch == version.LanguageBranch)?.Status;
            // Every save here adds a new version with a fresh work id, and the access level is
            // never checked. The CMS can save into the current draft unless a new version is
            // forced, and it refuses a save when the user lacks the access asked for.
            version.ContentLink = new ContentReference(id, _nextWorkId++);
            if (version.ContentGuid == Guid.Empty) version.ContentGuid = Guid.NewGuid();
            version.ExistingLanguages = _versions.Where(v => v.ContentLink.ID == id).Select(v => v.Language).Append(version.Language).Distinct().ToList();
            version.MasterLanguage ??= version.Language;
            version.Status = status;
            version.Saved = version.Changed = DateTime.UtcNow;
            if (version.Created == default) version.Created = version.Saved;
            if (status == VersionStatus.Published)
            {
                version.StartPublish ??= version.Saved;
                foreach (var old in _versions.Where(v => v.ContentLink.ID == id && v.LanguageBranch == version.LanguageBranch && v.Status == VersionStatus.Published))
                {
                    old.Status = VersionStatus.PreviouslyPublished;
                }
            }
            _versions.Add(version);
            foreach (var v in _versions.Where(v => v.ContentLink.ID == id)) v.ExistingLanguages = version.ExistingLanguages;
        }

        var saved = Load<IContent>(version.ContentLink, null);
        var args = new SaveContentEventArgs(saved, action) { Transition = new StatusTransition(previousStatus ?? VersionStatus.NotCreated, status) };
        if (status == VersionStatus.Published) PublishingContent?.Invoke(this, args);
        SavedContent?.Invoke(this, args);
        if (isNewLanguage && !isNewContent) CreatedContentLanguage?.Invoke(this, args);
        switch (status)
        {
            case VersionStatus.Published: PublishedContent?.Invoke(this, args); break;
            case VersionStatus.CheckedIn: CheckedInContent?.Invoke(this, args); break;
            case VersionStatus.CheckedOut: CheckedOutContent?.Invoke(this, args); break;
            case VersionStatus.AwaitingApproval: RequestedApproval?.Invoke(this, args); break;
            case VersionStatus.Rejected: RejectedContent?.Invoke(this, args); break;
        }

        var activity = status == VersionStatus.Published ? new ContentPublishActivity { PreviousStatus = previousStatus } : new ContentActivity();
        activity.ActionType = status switch
        {
            VersionStatus.Published => ContentActionType.Publish,
            VersionStatus.CheckedIn => ContentActionType.CheckIn,
            VersionStatus.AwaitingApproval => ContentActionType.RequestApproval,
            VersionStatus.Rejected => ContentActionType.Reject,
            VersionStatus.DelayedPublish => ContentActionType.DelayedPublish,
            _ => isNewContent ? ContentActionType.Create : ContentActionType.Save
        };
        Record(activity, saved);
        return version.ContentLink;
    }

    private void Record(ContentActivity activity, IContent content)
    {
        activity.ContentLink = content.ContentLink;
        activity.ContentGuid = content.ContentGuid;
        activity.Language = (content as ILocalizable)?.Language;
        activity.ChangedBy = CurrentPrincipal.Identity?.Name;
        activityRepository.SaveAsync(activity).GetAwaiter().GetResult();
    }

    public ContentReference Move(ContentReference contentLink, ContentReference destination) => Move(contentLink, destination, AccessLevel.Edit, AccessLevel.Create);

    /// <summary>
    /// Neither access level is checked here, while the CMS refuses the move without them. Every
    /// stored version of the item, in every language, gets the new parent.
    /// </summary>
    public ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
    {
        var content = Get<IContent>(contentLink);
        var args = new MoveContentEventArgs { Content = content, ContentLink = contentLink, TargetLink = destination, OriginalParent = content.ParentLink, Descendents = GetDescendents(contentLink).ToList() };
        lock (_lock)
        {
            foreach (var v in _versions.Where(v => v.ContentLink.ID == contentLink.ID)) v.ParentLink = destination;
        }
        MovedContent?.Invoke(this, args);
        Record(new ContentMoveActivity { ActionType = ContentActionType.Move, OldParent = args.OriginalParent, NewParent = destination }, content);
        return contentLink;
    }

    public void Delete(ContentReference contentLink, bool forceDelete) => Delete(contentLink, forceDelete, AccessLevel.Delete);

    /// <summary>
    /// forceDelete and access are ignored here. All versions of the item and its descendants are
    /// removed at once, with no check for content that refers to them, whereas the CMS refuses to
    /// delete referenced content unless forceDelete is set.
    /// </summary>
    public void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access)
    {
        var content = Get<IContent>(contentLink);
        var descendents = GetDescendents(contentLink).ToList();
        var args = new DeleteContentEventArgs { Content = content, ContentLink = contentLink, DeletedDescendents = descendents };
        DeletingContent?.Invoke(this, args);
        var guids = new List<Guid>();
        lock (_lock)
        {
            foreach (var id in descendents.Append(contentLink).Select(l => l.ID))
            {
                guids.AddRange(_versions.Where(v => v.ContentLink.ID == id).Select(v => v.ContentGuid).Distinct());
                _versions.RemoveAll(v => v.ContentLink.ID == id);
            }
        }
        DeletedContent?.Invoke(this, args);
        Record(new ContentDeletedItemsActivity { ActionType = ContentActionType.DeletedItems, DeletedIdentities = guids }, content);
    }

    public void DeleteLanguageBranch(ContentReference contentLink, string languageBranch)
    {
        var content = Get<IContent>(contentLink, CultureInfo.GetCultureInfo(languageBranch));
        var args = new ContentEventArgs(content);
        DeletingContentLanguage?.Invoke(this, args);
        lock (_lock) _versions.RemoveAll(v => v.ContentLink.ID == contentLink.ID && v.LanguageBranch == languageBranch);
        DeletedContentLanguage?.Invoke(this, args);
        Record(new ContentDeleteLanguageActivity { ActionType = ContentActionType.DeleteLanguage }, content);
    }

    /// <summary>The current content that points at the given item from a reference, reference list or content area property.</summary>
    public IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool excludeDeleted)
    {
        List<ContentData> current;
        lock (_lock) current = _versions.Where(v => v.Status == VersionStatus.Published && (!excludeDeleted || !v.IsDeleted)).ToList();
        return current.Where(v => v.Property.Any(p => References(p).Any(r => r.CompareToIgnoreWorkID(contentLink))))
            .Select(v => new ReferenceInformation { OwnerID = v.ContentLink.ToReferenceWithoutVersion(), ReferencedID = contentLink, OwnerLanguage = v.LanguageBranch, OwnerName = v.Name })
            .ToList();
    }

    private static IEnumerable<ContentReference> References(PropertyData property) => property.Value switch
    {
        ContentReference reference => [reference],
        IEnumerable<ContentReference> references => references,
        ContentArea area => area.Items.Select(i => i.ContentLink),
        ContentAreaItem item => [item.ContentLink],
        _ => []
    };

    public event EventHandler<ContentEventArgs> SavedContent;
    public event EventHandler<ContentEventArgs> PublishingContent;
    public event EventHandler<ContentEventArgs> PublishedContent;
    public event EventHandler<ContentEventArgs> CheckedInContent;
    public event EventHandler<ContentEventArgs> CheckedOutContent;
    public event EventHandler<ContentEventArgs> RequestedApproval;
    public event EventHandler<ContentEventArgs> RejectedContent;
    public event EventHandler<ContentEventArgs> MovedContent;
    public event EventHandler<DeleteContentEventArgs> DeletingContent;
    public event EventHandler<DeleteContentEventArgs> DeletedContent;
    public event EventHandler<ContentEventArgs> DeletingContentVersion;
    public event EventHandler<ContentEventArgs> DeletedContentVersion;
    public event EventHandler<ContentEventArgs> DeletingContentLanguage;
    public event EventHandler<ContentEventArgs> DeletedContentLanguage;
    public event EventHandler<ContentEventArgs> CreatedContentLanguage;

    // ---- versions ----

    /// <summary>The common draft of a language is the version editors see: its latest one that was not replaced by a later publish.</summary>
    private ContentVersion ToVersion(ContentData v) =>
        new(v.ContentLink, v.Name, v.Status, v.Saved, v.ChangedBy, v.ChangedBy, v.ContentLink.WorkID, v.LanguageBranch, Equals(v.Language, v.MasterLanguage),
            _versions.LastOrDefault(o => o.ContentLink.ID == v.ContentLink.ID && o.LanguageBranch == v.LanguageBranch && o.Status != VersionStatus.PreviouslyPublished) == v);

    private List<ContentVersion> Versions(Func<ContentData, bool> filter)
    {
        lock (_lock) return _versions.Where(filter).Select(ToVersion).ToList();
    }

    public IEnumerable<ContentVersion> List(ContentReference contentLink) => Versions(v => v.ContentLink.ID == contentLink.ID);
    public IEnumerable<ContentVersion> List(ContentReference contentLink, string languageBranch) => Versions(v => v.ContentLink.ID == contentLink.ID && v.LanguageBranch == languageBranch);
    public IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount)
    {
        var all = Versions(v => (filter.ContentLink == null || v.ContentLink.ID == filter.ContentLink.ID)
            && (filter.Languages == null || filter.Languages.Any(l => l.Name == v.LanguageBranch))
            && (filter.Statuses == null || filter.Statuses.Contains(v.Status)));
        totalCount = all.Count;
        return all.Skip(startIndex).Take(maxRows).ToList();
    }
    public ContentVersion Load(ContentReference contentLink) => Versions(v => v.ContentLink.ID == contentLink.ID && (contentLink.WorkID == 0 ? v.Status == VersionStatus.Published : v.ContentLink.WorkID == contentLink.WorkID)).FirstOrDefault();
    public ContentVersion LoadCommonDraft(ContentReference contentLink, string languageBranch) => List(contentLink, languageBranch).FirstOrDefault(v => v.IsCommonDraft);
    public ContentVersion LoadPublished(ContentReference contentLink, string languageBranch) => List(contentLink, languageBranch).FirstOrDefault(v => v.Status == VersionStatus.Published);

    // ---- providers and published state ----

    public ContentProviderMap ProviderMap { get; } = new();
    public bool IsWastebasket(ContentReference contentLink) => contentLink.CompareToIgnoreWorkID(ContentReference.WasteBasket);
    /// <summary>
    /// Returns null for every link here, whereas the CMS returns the provider that holds the
    /// content.
    /// </summary>
    public IContentProvider GetProvider(ContentReference contentLink) => null;
    public bool IsPublished(IContent content) => IsPublished(content, PublishedStateCondition.None);
    public bool IsPublished(IContent content, PublishedStateCondition condition) =>
        content is IVersionable v && (condition.HasFlag(PublishedStateCondition.IgnoreStatus) || v.Status == VersionStatus.Published)
        && (condition.HasFlag(PublishedStateCondition.IgnoreSchedule) || (v.StartPublish ?? DateTime.MinValue) <= DateTime.UtcNow && (v.StopPublish ?? DateTime.MaxValue) > DateTime.UtcNow);

    // ---- content types ----

    public ContentType Load(int id) { lock (_lock) return _contentTypes.FirstOrDefault(t => t.ID == id); }
    public ContentType Load(Guid guid) { lock (_lock) return _contentTypes.FirstOrDefault(t => t.GUID == guid); }
    public ContentType Load(string name) { lock (_lock) return _contentTypes.FirstOrDefault(t => t.Name == name); }
    public ContentType Load(Type modelType) { lock (_lock) return _contentTypes.FirstOrDefault(t => t.ModelType == modelType); }
    public IEnumerable<ContentType> List() { lock (_lock) return _contentTypes.ToList(); }
    public void Save(ContentType contentType)
    {
        lock (_lock)
        {
            if (contentType.ID == 0) contentType.ID = _contentTypes.Count + 1;
            if (contentType.GUID == Guid.Empty) contentType.GUID = Guid.NewGuid();
            contentType.Saved = DateTime.UtcNow;
            _contentTypes.RemoveAll(t => t.ID == contentType.ID);
            _contentTypes.Add(contentType);
        }
        EPiServer.DataAbstraction.ContentTypeRepository.OnSaved(contentType);
        activityRepository.SaveAsync(new ContentTypeActivity { Name = contentType.Name, Action = 1 }).GetAwaiter().GetResult();
    }
    public void Delete(ContentType contentType)
    {
        lock (_lock) _contentTypes.RemoveAll(t => t.ID == contentType.ID);
        EPiServer.DataAbstraction.ContentTypeRepository.OnDeleted(contentType);
        activityRepository.SaveAsync(new ContentTypeActivity { Name = contentType.Name, Action = 3 }).GetAwaiter().GetResult();
    }
    PageType IContentTypeRepository<PageType>.Load(int id) => Load(id) as PageType;
    IEnumerable<PageType> IContentTypeRepository<PageType>.List() => List().OfType<PageType>();
    BlockType IContentTypeRepository<BlockType>.Load(int id) => Load(id) as BlockType;
    IEnumerable<BlockType> IContentTypeRepository<BlockType>.List() => List().OfType<BlockType>();
    ContentType IContentTypeRepository<ContentType>.Load(int id) => Load(id);
    IEnumerable<ContentType> IContentTypeRepository<ContentType>.List() => List();

    // ---- languages ----

    LanguageBranch ILanguageBranchRepository.Load(int id) { lock (_lock) return _languages.FirstOrDefault(l => l.ID == id); }
    public LanguageBranch Load(CultureInfo culture) { lock (_lock) return _languages.FirstOrDefault(l => l.LanguageID == culture.Name); }
    public IList<LanguageBranch> ListAll() { lock (_lock) return _languages.ToList(); }
    public IList<LanguageBranch> ListEnabled() { lock (_lock) return _languages.Where(l => l.Enabled).ToList(); }
    public LanguageBranch LoadFirstEnabledBranch() => ListEnabled().FirstOrDefault();
    public void Save(LanguageBranch languageBranch)
    {
        lock (_lock)
        {
            if (languageBranch.ID == 0) languageBranch.ID = _languages.Count + 1;
            _languages.RemoveAll(l => l.ID == languageBranch.ID);
            _languages.Add(languageBranch);
        }
    }
    void ILanguageBranchRepository.Delete(int languageBranchId) { lock (_lock) _languages.RemoveAll(l => l.ID == languageBranchId); }

    // ---- sites ----

    IEnumerable<SiteDefinition> ISiteDefinitionRepository.List() { lock (_lock) return _sites.ToList(); }
    public SiteDefinition Get(Guid id) { lock (_lock) return _sites.FirstOrDefault(s => s.Id == id); }
    public void Save(SiteDefinition siteDefinition)
    {
        bool created;
        lock (_lock)
        {
            created = _sites.RemoveAll(s => s.Id == siteDefinition.Id) == 0;
            if (siteDefinition.Id == Guid.Empty) siteDefinition.Id = Guid.NewGuid();
            siteDefinition.Saved = DateTime.UtcNow;
            _sites.Add(siteDefinition);
            // Current is set to the first stored site after each save rather than resolved from
            // the request host as in the CMS.
            SiteDefinition.Current = _sites[0];
        }
        (created ? SiteCreated : SiteUpdated)?.Invoke(this, new SiteDefinitionEventArgs(siteDefinition));
    }
    void ISiteDefinitionRepository.Delete(Guid id)
    {
        var site = Get(id);
        lock (_lock) _sites.RemoveAll(s => s.Id == id);
        if (site != null) SiteDeleted?.Invoke(this, new SiteDefinitionEventArgs(site));
    }
    public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard) => GetByContent(contentLink, fallbackToWildcard, true);
    public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard, bool fallbackToEmpty)
    {
        var path = GetAncestors(contentLink).Select(a => a.ContentLink.ID).Append(contentLink.ID).ToHashSet();
        // The wildcard fallback here is simply the first stored site, whatever its hosts, whereas
        // the CMS falls back to the site mapped to the * host.
        lock (_lock) return _sites.FirstOrDefault(s => path.Contains(s.StartPage.ID)) ?? (fallbackToWildcard ? _sites.FirstOrDefault() : null) ?? (fallbackToEmpty ? SiteDefinition.Empty : null);
    }
    public event EventHandler<SiteDefinitionEventArgs> SiteCreated;
    public event EventHandler<SiteDefinitionEventArgs> SiteUpdated;
    public event EventHandler<SiteDefinitionEventArgs> SiteDeleted;

    // ---- links and URLs ----

    public PermanentLinkMap Find(Guid guid) => ByGuid(guid) is { } link ? new PermanentLinkMap(guid, link) : null;
    public PermanentLinkMap Find(ContentReference contentReference) => Load<IContent>(contentReference, null) is { } c ? new PermanentLinkMap(c.ContentGuid, c.ContentLink.ToReferenceWithoutVersion()) : null;
    public IEnumerable<PermanentLinkMap> Find(IEnumerable<ContentReference> contentReferences) => contentReferences.Select(Find).Where(m => m != null).ToList();
    public PermanentLinkMap Find(UrlBuilder url) =>
        url.Path.StartsWith("/link/", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(url.Path[6..].Split('.')[0], out var guid) ? Find(guid) : null;

    /// <summary>/{language}/{segment}/.../ from the route segments (or names) of the content and its ancestors below the start page.</summary>
    public string GetUrl(ContentReference contentLink, string language, UrlResolverArguments urlResolverArguments)
    {
        var culture = language == null ? null : CultureInfo.GetCultureInfo(language);
        var content = Load<IContent>(contentLink, culture);
        if (content == null) return null;
        var site = GetByContent(contentLink, true);
        var start = site.StartPage;
        var chain = GetAncestors(contentLink).Reverse().Append(content).SkipWhile(c => !c.ContentLink.CompareToIgnoreWorkID(start)).Skip(1);
        var segments = chain.Select(c => Uri.EscapeDataString((c as IRoutable)?.RouteSegment ?? c.Name?.ToLowerInvariant().Replace(' ', '-') ?? c.ContentLink.ID.ToString()));
        var context = new EPiServer.Core.Routing.UrlGeneratorContext
        {
            ContentLink = content.ContentLink,
            Language = (content as ILocalizable)?.Language ?? culture,
            ContextMode = urlResolverArguments?.ContextMode ?? ContextMode.Default,
            Url = new Url("/" + string.Concat(segments.Prepend((content as ILocalizable)?.Language?.Name is { Length: > 0 } name ? name : language).Where(s => !string.IsNullOrEmpty(s)).Select(s => s + "/"))),
            Host = site.Hosts.FirstOrDefault() is { } host ? new HostDefinition { Name = host.Name, Type = host.Type, Language = host.Language, Site = site } : null
        };
        GeneratedUrl?.Invoke(this, new EPiServer.Core.Routing.UrlGeneratorEventArgs(context));
        return context.Url.ToString();
    }

    public event EventHandler<EPiServer.Core.Routing.UrlGeneratorEventArgs> GeneratedUrl;

    /// <summary>
    /// True for any page and false for anything else, whatever the category; the CMS decides by the
    /// templates registered for the content type.
    /// </summary>
    public bool HasTemplate(IContentData content, string category) => content is PageData;

    // ---- security ----

    public IContentSecurityDescriptor Get(ContentReference contentLink)
    {
        lock (_lock)
        {
            // An item with no saved list gets Everyone with read and WebAdmins with full access,
            // rather than the entries of its parent as in the CMS.
            if (!_acls.TryGetValue(contentLink.ID, out var acl))
            {
                acl = new ContentAccessControlList(contentLink);
                acl.AddEntry(new AccessControlEntry("Everyone", AccessLevel.Read, SecurityEntityType.Role));
                acl.AddEntry(new AccessControlEntry("WebAdmins", AccessLevel.FullAccess, SecurityEntityType.Role));
                _acls[contentLink.ID] = acl;
            }
            return acl;
        }
    }

    public void Save(ContentReference contentLink, IContentSecurityDescriptor descriptor, SecuritySaveType saveType)
    {
        var acl = new ContentAccessControlList(contentLink);
        foreach (var entry in descriptor.Entries) acl.AddEntry(entry);
        lock (_lock) _acls[contentLink.ID] = acl;
        ContentSecuritySaved?.Invoke(this, new ContentSecurityEventArg(contentLink));
    }

    public event EventHandler<ContentSecurityEventArg> ContentSecuritySaved;

    public bool HasAccess(IContent content, IPrincipal principal, AccessLevel access) => Get(content.ContentLink).HasAccess(principal, access);

    /// <summary>
    /// Soft links are worked out from the current property values on each call, and reversed
    /// lookups see only published versions, whereas the CMS stores soft links when content is
    /// saved.
    /// </summary>
    public IList<SoftLink> Load(ContentReference contentLink, bool reversed = false) =>
        reversed
            ? GetReferencesToContent(contentLink, true).Select(r => new SoftLink { OwnerContentLink = r.OwnerID, ReferencedContentLink = contentLink }).ToList()
            : (Load<IContent>(contentLink, null)?.Property.SelectMany(References).Select(r => new SoftLink { OwnerContentLink = contentLink, ReferencedContentLink = r }).ToList() ?? []);

    private static IPrincipal CurrentPrincipal => PrincipalInfo.CurrentPrincipal;

    public IPrincipal Principal { get => CurrentPrincipal; set => PrincipalInfo.CurrentPrincipal = value; }

    /// <summary>
    /// A plain property here that stays null until set, not the language of the current request as
    /// in the CMS.
    /// </summary>
    public CultureInfo Language { get; set; }
}
