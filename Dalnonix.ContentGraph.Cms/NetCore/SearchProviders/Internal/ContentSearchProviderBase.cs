/*
 * Runs editor searches for one kind of content against the graph query client and turns the hits
 * into shell search results. Search first decides whether the query targets readable recycle bins.
 * It then maps search roots to content GUIDs, or, for providers that opt in, to the current site's
 * asset roots. Next it builds a GraphQL query whose variable declarations match the filters in
 * use, and sends it with headers carrying the caller's name and roles. Each hit is reloaded from
 * the content repository, filtered by deletion state and read access, turned into a result with
 * edit URL, metadata and tooltips, and deduplicated by content link.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Localization;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;
using Dalnonix.Query.Base;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;

namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders.Internal
{
    /// <summary>
    /// TContentData is the type each hit is loaded as, so hits whose content is not of that type
    /// fail TryGet and are dropped. TContentType selects the repository used to look up the content
    /// type name shown in tooltips.
    /// </summary>
    public abstract class ContentSearchProviderBase<TContentData, TContentType> : ISearchProvider, ISortable
        where TContentData : class, IContentData
        where TContentType : ContentType
    {
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        private readonly UIDescriptorRegistry _uiDescriptorRegistry;
        private readonly EditUrlResolver _editUrlResolver;
        private readonly IContentTypeRepository<TContentType> _contentTypeRepository;
        private readonly IContentRepository _contentRepository;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IClient _client;
        private readonly QueryOptions _queryOptions;
        private readonly IContentProviderManager _contentProviderManager;
        private readonly IContentAccessEvaluator _contentAccessEvaluator;

        /// <summary>
        /// Resolves the two extra dependencies from the global service locator and passes null
        /// query options, so a default QueryOptions is used.
        /// </summary>
        [Obsolete("Use the constructor overload that accepts IContentProviderManager and IContentAccessEvaluator. Retained for binary compatibility with external derivers of this pubternal base.")]
        protected ContentSearchProviderBase(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<TContentType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, IContentRepository contentRepository, IHttpContextAccessor contextAccessor, IClient client)
            : this(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, contentRepository, contextAccessor, client, null,
                   ServiceLocator.Current.GetInstance<IContentProviderManager>(),
                   ServiceLocator.Current.GetInstance<IContentAccessEvaluator>())
        {
        }

        /// <summary>
        /// Same as the overload above, but forwards the given query options.
        /// </summary>
        [Obsolete("Use the constructor overload that accepts IContentProviderManager and IContentAccessEvaluator. Retained for binary compatibility with external derivers of this pubternal base.")]
        protected ContentSearchProviderBase(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<TContentType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, IContentRepository contentRepository, IHttpContextAccessor contextAccessor, IClient client, IOptions<QueryOptions> queryOptions)
            : this(localizationService, siteDefinitionResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, contentRepository, contextAccessor, client, queryOptions,
                   ServiceLocator.Current.GetInstance<IContentProviderManager>(),
                   ServiceLocator.Current.GetInstance<IContentAccessEvaluator>())
        {
        }

        /// <summary>
        /// EditPath gets a default here and can later be replaced through its public setter.
        /// </summary>
        protected ContentSearchProviderBase(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<TContentType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, IContentRepository contentRepository, IHttpContextAccessor contextAccessor, IClient client, IOptions<QueryOptions>? queryOptions, IContentProviderManager contentProviderManager, IContentAccessEvaluator contentAccessEvaluator)
        {
            Validator.ThrowIfNull(nameof(localizationService), localizationService);
            Validator.ThrowIfNull(nameof(siteDefinitionResolver), siteDefinitionResolver);
            Validator.ThrowIfNull(nameof(uiDescriptorRegistry), uiDescriptorRegistry);
            Validator.ThrowIfNull(nameof(contentTypeRepository), contentTypeRepository);
            Validator.ThrowIfNull(nameof(contentProviderManager), contentProviderManager);
            Validator.ThrowIfNull(nameof(contentAccessEvaluator), contentAccessEvaluator);

            LocalizationService = localizationService;
            _siteDefinitionResolver = siteDefinitionResolver;
            _uiDescriptorRegistry = uiDescriptorRegistry;
            _editUrlResolver = editUrlResolver;
            _contentTypeRepository = contentTypeRepository;
            _contentRepository = contentRepository;
            _contextAccessor = contextAccessor;
            _client = client;
            _queryOptions = queryOptions?.Value ?? new QueryOptions();
            _contentProviderManager = contentProviderManager;
            _contentAccessEvaluator = contentAccessEvaluator;
            // The default edit link builder ignores its contentLink argument and uses the
            // content's own ContentLink. It adds a language only for a non-blank name, and
            // CultureInfo.GetCultureInfo throws for a name that is not a known culture.
            EditPath = (TContentData contentData, ContentReference contentLink, string? languageName) =>
            {
                if (_editUrlResolver == null) return null;
                var editUrlArguments = new EditUrlArguments();
                if (!string.IsNullOrWhiteSpace(languageName))
                {
                    editUrlArguments.Language = CultureInfo.GetCultureInfo(languageName);
                }
                return _editUrlResolver.GetEditViewUrl(((IContent)contentData).ContentLink, editUrlArguments).ToString();
            };
        }

        /// <summary>
        /// Produces the two search variables from the raw phrase. For "1234", convertedInt is 1234
        /// and newQuery is "1234". For "news", TryParse fails, so convertedInt is 0. A null query
        /// gives 0 and an empty phrase.
        /// </summary>
        private static void ParseContentIdAndUnescapeSpecialChars(string? query, out int convertedInt, out string newQuery)
        {
            convertedInt = 0;
            newQuery = "";
            if (query != null)
            {
                int.TryParse(query, out convertedInt);
                // unescape any escaped characters in the search phrase i.e. \' becomes '
                newQuery = Regex.Unescape(query);
            }
        }

        /// <summary>
        /// Returns a deferred sequence. The graph request is sent during this call, but the
        /// repository loads, access checks and result building run only when the caller enumerates
        /// the result.
        /// </summary>
        public virtual IEnumerable<SearchResult> Search(EPiServer.Shell.Search.Query query)
        {
            ParseContentIdAndUnescapeSpecialChars(query.SearchQuery, out var convertedInt, out var newQuery);

            // Recycle-bin mode is off whenever the parameters contain the filterOnDeleted key,
            // whatever its value. Otherwise it is on only if every non-blank root is a readable
            // wastebasket.
            var isRecycleBinSearch = (!(query.Parameters?.ContainsKey(ContentSearchProviderConstants.FilterOnDeletedParameter) ?? false))
                && IsRecycleBinSearch(query);

            // In recycle-bin mode no roots are sent and site scoping is skipped, and deleted
            // content is admitted later by IsAllowedResult. Otherwise each root is parsed as a
            // content reference and replaced by its content GUID. Roots that do not parse or do
            // not load are dropped without notice.
            var roots = isRecycleBinSearch ? Array.Empty<string>() : (query.SearchRoots
                ?.Select((r) =>
                {
                    if (ContentReference.TryParse(r, out var link)
                        && _contentRepository.TryGet<IContent>(link, out var content))
                    {
                        return content.ContentGuid.ToString();
                    }

                    return null;
                })
                .OfType<string>()
                .ToArray() ?? Array.Empty<string>());

            // When no roots are supplied, providers that opt in default their search to the
            // current site's asset roots so assets from another site can't surface.
            if (!isRecycleBinSearch && roots.Length == 0 && _queryOptions.ScopeAssetsSearchToCurrentSite && ScopeToCurrentSiteAssetsWhenNoRoots)
            {
                // Supplied roots that all fail to resolve also leave roots empty and lead here. If
                // no asset root loads, the method returns nothing instead of running an unscoped
                // search.
                roots = ResolveCurrentSiteAssetRoots();
                if (roots.Length == 0)
                {
                    _log.Warning("CMS-51924: Could not resolve asset roots for {0}; returning no asset results rather than an unscoped search.", GetType().Name);
                    return Array.Empty<SearchResult>();
                }
            }

            // This anonymous object is serialized as the GraphQL variables. The limit of 100 caps
            // the hits fetched before access filtering, so fewer than MaxResults can come back
            // even when more matches exist.
            var searchData = new
            {
                limit = 100,
                searchPhrase = newQuery,
                searchId = convertedInt,
                roots,
                contentType = ContentType,
            };

            // These claim type names are the fallbacks used when the current user has no
            // ClaimsIdentity. Otherwise the identity's own role and name claim types replace them.
            var roleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
            var nameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

            if (_contextAccessor.HttpContext?.User.Identity is ClaimsIdentity identity)
            {
                roleClaimType = identity.RoleClaimType;
                nameClaimType = identity.NameClaimType;
            }

            // Claims are read from every identity of the user, while the claim types come from its
            // primary identity.
            var claims = _contextAccessor.HttpContext?.User.Claims ?? Enumerable.Empty<Claim>();

            // Deferred and deduplicated; a user with no role claims sends an empty role set.
            var roles = claims
                .Where(c => c.Type == roleClaimType)
                .Select(c => c.Value)
                .Distinct();

            // Only the first name claim is used, and with no HttpContext the user is null.
            var user = claims
                .Where(c => c.Type == nameClaimType)
                .Select(c => c.Value)
                .FirstOrDefault();

            // The same two conditions that choose the variables also choose which filters appear
            // in the query text. The headers carry the user, the roles, the expired-content option
            // and the recycle-bin flag.
            var responseString = _client.Query(BuildGraphQlQuery(roots.Length > 0, searchData.contentType), searchData,
                GetAuthRequestHeaders.GetCustomRequestHeaders(user, roles, _queryOptions.IncludeExpiredContentInEditorSearch, isRecycleBinSearch, isRecycleBinSearch));

            // A response without Data or Content yields no hits rather than an error.
            var searchResponse = JsonConvert.DeserializeObject<SearchResponse>(responseString);

            IEnumerable<ContentInLanguageReference> contentInLanguageReferences = searchResponse?.Data?.Content is null
                ? new List<ContentInLanguageReference>()
                : (from item in searchResponse.Data.Content.Items
                   select new ContentInLanguageReference
                   {
                       ContentLink = new ContentReference(item.ContentLink.Id, item.ContentLink.WorkId,
                           item.ContentLink.ProviderName),
                       Language = item.Language.Name
                   });

            // The principal is taken once and reused for the access check on every hit.
            var principal = GetCurrentPrincipal();
            // A hit is dropped if it fails to load as TContentData, is not allowed, or repeats an
            // Id already seen. GroupBy keeps first-appearance order, so the graph's ranking
            // survives deduplication. Id is the content link without a language, so content
            // returned in several languages collapses to its first hit. Take clamps to at least
            // one: MaxResults 0 or -5 still yields up to 1 result, and MaxResults 20 yields up to
            // 20.
            return (from res in contentInLanguageReferences
                    select _contentRepository.TryGet<TContentData>(res.ContentLink, out var content) ? content : null
                    into contentData
                    where contentData is not null && IsAllowedResult(contentData, isRecycleBinSearch, principal)
                    select CreateSearchResult(contentData) into result
                    group result by result.Metadata["Id"] into grp
                    select grp.First() into res
                    select res).Take(Math.Max(1, query.MaxResults));
        }

        /// <summary>
        /// Blank roots are ignored, and with no roots left the result is false. Example: roots
        /// ["2"], where 2 is a readable wastebasket, give true, but ["2", "5"] with 5 a page give
        /// false.
        /// </summary>
        private bool IsRecycleBinSearch(EPiServer.Shell.Search.Query query)
        {
            var roots = query.SearchRoots?
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .ToArray() ?? Array.Empty<string>();

            return roots.Length > 0 && roots.All(IsReadableWasteBasket);
        }

        /// <summary>
        /// True only for a root that parses to a non-empty reference, is reported as a wastebasket
        /// by its content provider, loads, and is readable by the current principal. A root naming
        /// an unknown content provider counts as false instead of failing the search.
        /// </summary>
        private bool IsReadableWasteBasket(string searchRoot)
        {
            try
            {
                if (!ContentReference.TryParse(searchRoot, out var contentLink) || ContentReference.IsNullOrEmpty(contentLink))
                {
                    return false;
                }

                if (!_contentProviderManager.IsWastebasket(contentLink))
                {
                    return false;
                }

                return _contentRepository.TryGet<IContent>(contentLink, out var wastebasket)
                    && _contentAccessEvaluator.HasAccess(wastebasket, GetCurrentPrincipal(), AccessLevel.Read);
            }
            catch (ContentProviderNotFoundException)
            {
                return false;
            }
        }

        private IPrincipal GetCurrentPrincipal()
        {
            // Without an HttpContext, access is evaluated for a principal whose identity has no
            // claims.
            return _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal(new ClaimsIdentity());
        }

        /// <summary>
        /// Anything not implementing IContent is rejected, and so is deleted content outside
        /// recycle-bin mode. In recycle-bin mode, deleted and non-deleted items both pass if
        /// readable.
        /// </summary>
        private bool IsAllowedResult(TContentData contentData, bool isRecycleBinSearch, IPrincipal principal)
        {
            if (contentData is not IContent content)
            {
                return false;
            }

            if (!isRecycleBinSearch && content.IsDeleted)
            {
                return false;
            }

            return _contentAccessEvaluator.HasAccess(content, principal, AccessLevel.Read);
        }

        /// <summary>
        /// Doubled braces and doubled quotes are literal characters in this interpolated verbatim
        /// string. Each variable declaration and the filter using it are toggled by the same flag,
        /// since GraphQL rejects declared variables that are unused and used variables that are
        /// undeclared. A hit must match one of the name, type, full-text or id conditions. It must
        /// also have a content or parent id, be the common draft, fall under a root when roots are
        /// sent, and match the type when one is set. Ranking is by relevance, then name, across all
        /// locales.
        /// </summary>
        private static string BuildGraphQlQuery(bool includeRoots, string contentType)
        {
            var includeType = !string.IsNullOrWhiteSpace(contentType);

            return $@"query SearchProvider(
                    $limit: Int
                    $searchPhrase: String
                    $searchId: Int
                    {(includeRoots ? "$roots: [String]" : string.Empty)}
                    {(includeType ? "$contentType: String" : string.Empty)}
                ){{
                    Content(
                        orderBy: {{
                          _ranking: RELEVANCE,
                          Name: ASC
                        }}
                        locale: ALL
                        limit: $limit
                        where: {{
                            _or: [
                                {{ Name: {{ boost: 10, contains: $searchPhrase, synonyms: [ONE, TWO] }} }}
                                {{ Name: {{ boost: 10, startsWith: $searchPhrase, synonyms: [ONE, TWO] }} }}
                                {{ ContentType: {{ like: ""%${{searchPhrase}}%"" }} }}
                                {{ _fulltext: {{ contains: $searchPhrase, synonyms: [ONE, TWO] }} }}
                                {{ ContentLink: {{ Id: {{ eq: $searchId }} }} }}
                            ]
                            _and: [
                                  {{
                                      _or: [
                                          {{ ParentLink: {{ Id: {{ exist: true }} }} }}
                                          {{ ContentLink: {{ Id: {{ exist: true }} }} }}
                                      ]
                                  }}
                                  {{
                                        IsCommonDraft: {{ eq: true }}
                                  }}
                                  {(includeRoots ? "{ _or: [ { ContentLink: { GuidValue: { in: $roots } } } { Ancestors: { in: $roots } } ] }" : string.Empty)}
                                  {(includeType ? "{ ContentType: { eq: $contentType } }" : string.Empty)}
                              ]
                        }}
                    ){{
                        items {{
                            __typename
                            Name
                            ContentType
                            ContentLink {{
                                Id
                                WorkId
                                ProviderName
                            }}
                            Language {{
                                Name
                            }}
                        }}
                    }}
                }}";
        }

        /// <summary>
        /// Derived providers return true to search only the current site's asset folders when no
        /// usable root is given. This takes effect only if the ScopeAssetsSearchToCurrentSite
        /// option is also on.
        /// </summary>
        protected virtual bool ScopeToCurrentSiteAssetsWhenNoRoots => false;

        /// <summary>
        /// With no current site, only the global block folder is used; otherwise the site's assets
        /// root and the global assets root are used. Empty links are dropped by
        /// ResolveCurrentSiteAssetRoots.
        /// </summary>
        protected virtual IEnumerable<ContentReference> GetCurrentSiteAssetRootLinks()
        {
            var currentSite = SiteDefinition.Current;
            if (currentSite is null)
            {
                return new[] { ContentReference.GlobalBlockFolder };
            }

            return new[] { currentSite.SiteAssetsRoot, currentSite.GlobalAssetsRoot };
        }

        /// <summary>
        /// Converts root links to content GUID strings, dropping empty links, links that fail to
        /// load, and duplicates. If the site and global asset roots are the same folder, one GUID
        /// remains.
        /// </summary>
        private string[] ResolveCurrentSiteAssetRoots()
        {
            return GetCurrentSiteAssetRootLinks()
                .Where(link => !ContentReference.IsNullOrEmpty(link))
                .Select(link => _contentRepository.TryGet<IContent>(link, out var content) ? content.ContentGuid.ToString() : null)
                .OfType<string>()
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Only ILocalizable content passes a language to EditPath. onCurrentHost turns false when
        /// the site resolved for the content has a different SiteUrl from the current site.
        /// </summary>
        private string GetEditUrl(TContentData contentData, out bool onCurrentHost)
        {
            var contentLink = ((IContent)contentData).ContentLink;
            var languageName = string.Empty;
            if (contentData is ILocalizable loc)
            {
                languageName = loc.Language.Name;
            }

            var path = EditPath(contentData, contentLink, languageName);

            onCurrentHost = true;
            var siteDefinition = _siteDefinitionResolver.GetByContent(contentLink, true, true);
            if (siteDefinition.SiteUrl != SiteDefinition.Current.SiteUrl)
            {
                onCurrentHost = false;
            }

            return path;
        }

        /// <summary>
        /// The title is HTML-encoded, and Metadata Id is the deduplication key used by Search.
        /// Language holds the native language name and LanguageBranch the culture name; both are
        /// empty for content that is not localizable or has no language.
        /// </summary>
        private SearchResult CreateSearchResult(TContentData contentData)
        {
            Validator.ThrowIfNull(nameof(contentData), contentData);

            var content = contentData as IContent;
            var changeTracking = contentData as IChangeTrackable;
            var contentType = _contentTypeRepository.Load(content.ContentTypeID);

            if (content == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Argument {0} must implement interface EPiServer.Core.IContent", "contentData"));
            }

            string langAcronym = string.Empty;
            string nativeName = string.Empty;
            if (contentData is ILocalizable loc)
            {
                langAcronym = loc.Language is null ? string.Empty : loc.Language.Name;
                nativeName = loc.Language is null ? string.Empty : loc.Language.NativeName;
            }

            var result = new SearchResult(GetEditUrl(contentData, out var onCurrentHost), HttpUtility.HtmlEncode(content.Name))
            {
                IconCssClass = IconCssClass,
                Metadata = {
                    // For content, IContent.Id is long/int while IContent.ContentLink.ID is int
                    // In order to make the endpoints consistent we will use the ContentLink.ID everytime
                    ["Id"] = content.ContentLink.ToString(),
                    ["ParentId"] = content.ParentLink.ToString(),
                    ["IsOnCurrentHost"] = onCurrentHost ? "true" : "false",
                    ["TypeIdentifier"] = content.GetTypeIdentifier(_uiDescriptorRegistry),
                    ["LanguageBranch"] = langAcronym
                },
                Language = nativeName
            };

            CreateToolTip(content, changeTracking, result, contentType);
            return result;
        }

        /// <summary>
        /// Adds nothing when ToolTipResourceKeyBase is empty. Label keys are the base plus a
        /// suffix: with base /shell/cms/search/pages/tooltip and type key pagetype, they are
        /// .../id, .../changed, .../created and .../pagetype. The changed and created entries need
        /// IChangeTrackable content, and the type entry needs a type key. The type name is
        /// HTML-encoded and empty when the type did not load.
        /// </summary>
        private void CreateToolTip(IContent content, IChangeTrackable? changeTracking, SearchResult result, TContentType contentType)
        {
            if (!string.IsNullOrEmpty(ToolTipResourceKeyBase))
            {
                var toolTipResourceKey = string.Format(CultureInfo.InvariantCulture, "{0}/id", ToolTipResourceKeyBase);
                var id = new ToolTipElement(LocalizationService.GetString(toolTipResourceKey),
                    content.ContentLink.ToString());
                result.ToolTipElements.Add(id);

                if (changeTracking != null)
                {
                    var changedKey = string.Format(CultureInfo.InvariantCulture, "{0}/changed", ToolTipResourceKeyBase);
                    var changed = new ToolTipElement(LocalizationService.GetString(changedKey),
                        content.ContentLink.ToString());
                    result.ToolTipElements.Add(changed);

                    var createdKey = string.Format(CultureInfo.InvariantCulture, "{0}/created", ToolTipResourceKeyBase);
                    var created = new ToolTipElement(LocalizationService.GetString(createdKey),
                        content.ContentLink.ToString());
                    result.ToolTipElements.Add(created);
                }

                if (!string.IsNullOrEmpty(ToolTipContentTypeNameResourceKey))
                {
                    var contentTypeKey = string.Format(CultureInfo.InvariantCulture, "{0}/{1}",
                        ToolTipResourceKeyBase,
                        ToolTipContentTypeNameResourceKey);
                    var contentTypeName = new ToolTipElement(LocalizationService.GetString(contentTypeKey),
                        contentType == null ? string.Empty : HttpUtility.HtmlEncode(contentType.LocalizedName));
                    result.ToolTipElements.Add(contentTypeName);
                }
            }
        }

        /// <summary>
        /// Empty means no content type filter and no $contentType variable in the query.
        /// </summary>
        protected virtual string ContentType => string.Empty;

        protected virtual string ToolTipResourceKeyBase => string.Empty;

        protected virtual string ToolTipContentTypeNameResourceKey => string.Empty;

        protected LocalizationService LocalizationService { get; }
        /// <summary>
        /// Public and settable, so the way edit links are built can be replaced. GetEditUrl calls
        /// it with the content, its link and its language name, and uses whatever it returns as the
        /// result's link.
        /// </summary>
        public Func<TContentData, ContentReference, string?, string?> EditPath { get; set; }
        public abstract string Area { get; }
        public abstract string Category { get; }
        protected abstract string IconCssClass { get; }
        /// <summary>
        /// Not virtual, so every provider deriving from this base has this sort position.
        /// </summary>
        public int SortOrder => 100;

        /// <summary>
        /// A static field in a generic class, so each closed generic type has one logger shared by
        /// its instances.
        /// </summary>
        private static readonly ILogger _log = LogManager.GetLogger(typeof(ContentSearchProviderBase<TContentData, TContentType>));
    }
}
