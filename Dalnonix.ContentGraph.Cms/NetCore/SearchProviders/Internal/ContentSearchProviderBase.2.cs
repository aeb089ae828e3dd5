/*
 * Runs CMS shell searches against a GraphQL content service. Search builds variables from the
 * query text and the start page's languages, sends the current user's name and roles as headers,
 * and parses the hits into the response classes below. Each hit is reloaded from the content
 * repository as TContentData, which is how the page, block and media subclasses each keep only
 * their own kind. Each surviving hit becomes a SearchResult with an edit URL, metadata and tooltip
 * rows. Subclasses supply area, category, icon and resource keys, taken from
 * ContentSearchProviderConstants, which also holds the result limit.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Shell.Web.Mvc.Html;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Web.Routing.Segments;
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
using System.Text.RegularExpressions;
using System.Web;

namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders.Internal
{
    /// <summary>
    /// Generic over the content class loaded for each hit and the content type class used for the
    /// tooltip's type name; SortOrder from ISortable places it among other search providers.
    /// </summary>
    public abstract class ContentSearchProviderBase<TContentData, TContentType> : ISearchProvider, ISortable
        where TContentData : class, IContentData
        where TContentType : ContentType
    {
        private readonly LocalizationService _localizationService;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        private readonly UIDescriptorRegistry _uiDescriptorRegistry;
        private readonly EditUrlResolver _editUrlResolver;
        private readonly IContentTypeRepository<TContentType> _contentTypeRepository;
        private readonly IOptions<QueryOptions> _options;
        private readonly IContentRepository _contentRepository;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IGraphQLClientFactory _graphQLClientFactory;
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly IContentLoader _contentLoader;

        /// <summary>
        /// Public and replaceable, so callers can change how edit URLs are built. The default set
        /// in the constructor returns null without an EditUrlResolver, and otherwise asks it for
        /// the edit view URL, in the given language when one is named.
        /// </summary>
        public Func<TContentData, ContentReference, string, string> EditPath;

        protected ContentSearchProviderBase(
            LocalizationService localizationService,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<TContentType> contentTypeRepository,
            UIDescriptorRegistry uiDescriptorRegistry,
            EditUrlResolver editUrlResolver,
            IOptions<QueryOptions> options,
            IContentRepository contentRepository,
            IHttpContextAccessor contextAccessor,
            IGraphQLClientFactory graphQLClientFactory,
            ISiteDefinitionRepository siteDefinitionRepository,
            IContentLoader contentLoader)


        {
            // Only these four dependencies are checked here; the rest are stored as given.
            Validator.ThrowIfNull("localizationService", localizationService);
            Validator.ThrowIfNull("siteDefinitionResolver", siteDefinitionResolver);
            Validator.ThrowIfNull("uiDescriptorRegistry", uiDescriptorRegistry);
            Validator.ThrowIfNull("contentTypeRepository", contentTypeRepository);
            _localizationService = localizationService;
            _siteDefinitionResolver = siteDefinitionResolver;
            _uiDescriptorRegistry = uiDescriptorRegistry;
            _editUrlResolver = editUrlResolver;
            _contentTypeRepository = contentTypeRepository;
            _options = options;
            _contentRepository = contentRepository;
            _contextAccessor = contextAccessor;
            _graphQLClientFactory = graphQLClientFactory;
            _siteDefinitionRepository = siteDefinitionRepository;
            _contentLoader = contentLoader;
            EditPath = delegate (TContentData contentData, ContentReference contentLink, string languageName)
            {
                if (_editUrlResolver == null)
                {
                    return null;
                }
                EditUrlArguments arguments = new EditUrlArguments();
                // A null, empty or blank language name leaves the arguments' language unset.
                if (!string.IsNullOrWhiteSpace(languageName))
                {
                    arguments.Language = CultureInfo.GetCultureInfo(languageName);
                }
                return _editUrlResolver.GetEditViewUrl(((IContent)contentData).ContentLink, arguments).ToString();
            };
        }


        /// <summary>
        /// Derives both search variables from the raw text. "123" gives id 123 and phrase "123",
        /// while "news" gives id 0 because TryParse fails. Regex.Unescape turns escapes such as a
        /// backslash before a dot back into the plain character. Null input yields 0 and an empty
        /// phrase.
        /// </summary>
        private void ParseContentIdAndUnescapeSpecialChars(string query, out int convertedInt, out string newQuery)
        {
            convertedInt = 0;
            newQuery = "";

            if (query != null)
            {
                int.TryParse(query, out convertedInt);

                newQuery = Regex.Unescape(query);
            }
        }

        public virtual IEnumerable<SearchResult> Search(Query query)
        {
            // Plain concatenation, so GatewayAddress must end with a slash: "gateway/" becomes
            // "gateway/content/v2".
            string apiUrl = _options.Value.GatewayAddress + "content/v2";
            string oneKey = _options.Value.AppKey;
            string oneSecret = _options.Value.Secret;

            IGraphQLClient client = _graphQLClientFactory.CreateClient(apiUrl, oneKey, oneSecret);

            // Languages come only from the start page of the first listed site; First throws if no
            // site is defined.
            ContentReference startPageReference = _siteDefinitionRepository.List().Select(s => s.StartPage).First();

            string[] neutral = { "NEUTRAL" };

            // Hyphens become underscores, so "en-US" is sent as "en_US".
            string[] existingLanguages = _contentLoader.Get<PageData>(startPageReference)
                .ExistingLanguages.Select(s => s.Name.Replace("-", "_")).ToArray();
            // Union keeps NEUTRAL first and drops duplicates, so languages en and sv give
            // [NEUTRAL, en, sv].
            string[] locale = neutral.Union(existingLanguages).ToArray();
            ParseContentIdAndUnescapeSpecialChars(query.SearchQuery, out int convertedInt, out string newQuery);
            // Passed as the GraphQL variables, so the property names must match the $ variables in
            // BuildGraphQlQuery. The limit caps hits across all content kinds before the type
            // filter below, so a provider can show fewer than 20.
            var graphQLVariables = new
            {
                limit = ContentSearchProviderConstants.GraphQlLimit,
                locale = locale,
                searchPhrase = newQuery,
                searchId = convertedInt
            };

            // Defaults used when the current identity is not a ClaimsIdentity. Otherwise the
            // identity's own role and name claim types replace them, so custom claim mappings are
            // followed.
            var roleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
            var nameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

            var httpContext = _contextAccessor.HttpContext;

            var identity = httpContext?.User.Identity as ClaimsIdentity;

            if (identity != null)
            {
                roleClaimType = identity.RoleClaimType;
                nameClaimType = identity.NameClaimType;
            }

            var claims = _contextAccessor.HttpContext?.User.Claims;

            // Roles are de-duplicated, and the first name claim is taken as the user name, which
            // is null when there is none. Both go into the custom headers for the query.
            var roles = claims.Where(c => c.Type == roleClaimType)
                .Select(c => c.Value).Distinct();

            var username = claims.Where(c => c.Type == nameClaimType)
                .Select(c => c.Value).FirstOrDefault();

            var customHeaders = GetAuthRequestHeaders.GetCustomRequestHeaders(username, roles);

            // Synchronous call. The raw string is parsed with Newtonsoft.Json, whose default
            // case-insensitive matching maps fields such as data, Content and items onto the
            // classes below.
            var response = client.Query(BuildGraphQlQuery(), graphQLVariables, customHeaders);

            SearchResponse searchResponse = JsonConvert.DeserializeObject<SearchResponse>(response);

            // A response without data or Content yields no items. Each hit becomes a reference
            // built from its id, work id and provider name, plus its language name.
            var items = searchResponse.Data?.Content == null ? new List<ContentInLanguageReference>() : searchResponse.Data.Content.Items
                .Select(item => new ContentInLanguageReference()
                {
                    ContentLink = new ContentReference(item.ContentLink.Id, item.ContentLink.WorkId, item.ContentLink.ProviderName, true),
                    Language = item.Language.Name,
                });

            // Deferred: repository loads and result creation run when the caller enumerates, and
            // again on each enumeration. TryGet fails for missing content or for content that is
            // not TContentData, which drops hits of other kinds.
            var res = items
                .Select(res =>
                {
                    if (!_contentRepository.TryGet(res.ContentLink, out TContentData ct))
                        return null;
                    return CreateSearchResult(ct);

                })
                .Where(res => res != null)
                .DistinctBy(res => res.Metadata["Id"]); // distinct by id since it can return same doc for different locales
            return res;
        }

        /// <summary>
        /// Matches the phrase against the name (contains or prefix, boosted 10), the content type,
        /// the full text, or the id parsed from the phrase. Hits are restricted to common drafts
        /// that have a parent or content id, and are ordered by relevance, then name.
        /// </summary>
        private static string BuildGraphQlQuery()
        {
            return @"query SearchProvider(
                    $limit: Int
                    $locale: [Locales!]
                    $searchPhrase: String
                    $searchId: Int
                ){
                    Content(
                        orderBy: {
                          _ranking: RELEVANCE,
                          Name: ASC
                        }
                        locale: $locale
                        limit: $limit
                        where: {
                            _or: [
                                { Name: { boost: 10, contains: $searchPhrase, synonyms: [ONE, TWO] } }
                                { Name: { boost: 10, startsWith: $searchPhrase, synonyms: [ONE, TWO] } }
                                { ContentType: { like: ""%${searchPhrase}%"" } }
                                { _fulltext: { contains: $searchPhrase, synonyms: [ONE, TWO] } }
                                { ContentLink: { Id: { eq: $searchId } } }
                            ]
                            _and: [
                                  {
                                      _or: [
                                          { ParentLink: { Id: { exist: true } } }
                                          { ContentLink: { Id: { exist: true } } }
                                      ]
                                  }
                                  {
                                        IsCommonDraft: { eq: true }
                                  }
                              ]
                        }
                    ){
                        items {
                            __typename
                            Name
                            ContentType
                            ContentLink {
                                Id
                                WorkId
                                ProviderName
                            }
                            Language {
                                Name
                            }
                        }
                    }
                }";
        }

        /// <summary>
        /// Resolves the edit URL through EditPath with the content's language, which is empty for
        /// non-localizable content. onCurrentHost is false when the content's site has a different
        /// SiteUrl than the current site.
        /// </summary>
        private string GetEditUrl(TContentData contentData, out bool onCurrentHost)
        {
            var contentLink = ((IContent)contentData).ContentLink;
            var language = string.Empty;
            if (contentData is ILocalizable localizable)
            {
                language = localizable.Language.Name;
            }
            var editPath = EditPath(contentData, contentLink, language);

            var siteDefinition = _siteDefinitionResolver.GetByContent(contentLink, true, true);

            onCurrentHost = true;
            if (siteDefinition.SiteUrl != SiteDefinition.Current.SiteUrl)
            {
                onCurrentHost = false;
            }
            return editPath;
        }

        /// <summary>
        /// Builds the shell result with the HTML-encoded name as title and the edit URL as link.
        /// The Id metadata is the ContentReference string that Search de-duplicates on.
        /// </summary>
        private SearchResult CreateSearchResult(TContentData contentData)
        {
            Validator.ThrowIfNull("contentData", contentData);

            var content = contentData as IContent;
            var localizable = contentData as ILocalizable;
            var changeTracking = contentData as IChangeTrackable;

            var contentType = _contentTypeRepository.Load(content.ContentTypeID);

            if (content == null)
            {
                throw new ArgumentException(string.Format("Argument {0} must implement interface EPiServer.Core.IContent", "contentData"));
            }

            var language = string.Empty;
            var languageDisplayName = string.Empty;
            // The result's Language shows the culture's native name, e.g. "svenska" for sv, while
            // the LanguageBranch metadata keeps the code. Both stay empty without a language.
            if (localizable != null)
            {
                language = localizable.Language != null ? localizable.Language.Name : string.Empty;
                languageDisplayName = localizable.Language != null ? localizable.Language.NativeName : string.Empty;
            }

            var result = new SearchResult(GetEditUrl(contentData, out var isOnCurrentHost), HttpUtility.HtmlEncode(content.Name))
            {
                IconCssClass = IconCssClass,
                Metadata =
                {
                    { "Id", content.ContentLink.ToString() },
                    { "ParentId", content.ParentLink.ToString() },
                    { "IsOnCurrentHost", isOnCurrentHost ? "true" : "false" },
                    { "TypeIdentifier", content.GetTypeIdentifier(_uiDescriptorRegistry) },
                    { "LanguageBranch", language }
                },
                Language = languageDisplayName
            };

            CreateToolTip(content, changeTracking, result, contentType);

            return result;
        }

        /// <summary>
        /// Adds tooltip rows only when ToolTipResourceKeyBase is set. The id row is always added,
        /// changed and created dates in the current culture come for change-trackable content, and
        /// the localized, HTML-encoded type name comes when a type key is set. With the page keys,
        /// labels come from ".../pages/tooltip/id", ".../changed", ".../created" and
        /// ".../pagetype".
        /// </summary>
        private void CreateToolTip(IContent content, IChangeTrackable changeTracking, SearchResult result, TContentType contentType)
        {
            if (!string.IsNullOrEmpty(ToolTipResourceKeyBase))
            {
                // ID
                string resourcePath = string.Format(CultureInfo.InvariantCulture, "{0}/id", ToolTipResourceKeyBase);
                ToolTipElement toolTipElement = new ToolTipElement(_localizationService.GetString(resourcePath), content.ContentLink.ToString());
                result.ToolTipElements.Add(toolTipElement);

                // Date changed and created
                if (changeTracking != null)
                {
                    resourcePath = string.Format(CultureInfo.InvariantCulture, "{0}/changed", ToolTipResourceKeyBase);
                    toolTipElement = new ToolTipElement(_localizationService.GetString(resourcePath), changeTracking.Changed.ToString(CultureInfo.CurrentCulture));
                    result.ToolTipElements.Add(toolTipElement);

                    resourcePath = string.Format(CultureInfo.InvariantCulture, "{0}/created", ToolTipResourceKeyBase);
                    toolTipElement = new ToolTipElement(_localizationService.GetString(resourcePath), changeTracking.Created.ToString(CultureInfo.CurrentCulture));
                    result.ToolTipElements.Add(toolTipElement);
                }

                // Type
                if (!string.IsNullOrEmpty(ToolTipContentTypeNameResourceKey))
                {
                    resourcePath = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", ToolTipResourceKeyBase, ToolTipContentTypeNameResourceKey);
                    // A null content type gives an empty value, but the row is still added.
                    toolTipElement = new ToolTipElement(_localizationService.GetString(resourcePath), contentType != null ? HttpUtility.HtmlEncode(contentType.LocalizedName) : string.Empty);
                    result.ToolTipElements.Add(toolTipElement);
                }
            }
        }

        /// <summary>
        /// Required from each subclass; the subclasses here return an area constant and a localized
        /// category.
        /// </summary>
        public abstract string Area { get; }

        public abstract string Category { get; }

        protected virtual string ContentType => string.Empty;

        /// <summary>
        /// Empty by default, which turns tooltips off entirely.
        /// </summary>
        protected virtual string ToolTipResourceKeyBase => string.Empty;

        /// <summary>
        /// Empty by default, which leaves out the type-name row.
        /// </summary>
        protected virtual string ToolTipContentTypeNameResourceKey => string.Empty;

        protected abstract string IconCssClass { get; }

        /// <summary>
        /// The same fixed order for every subclass.
        /// </summary>
        public int SortOrder => 100;

        /// <summary>
        /// Exposed so subclasses can localize their Category.
        /// </summary>
        protected LocalizationService LocalizationService => _localizationService;
    }

    /// <summary>
    /// Pairs a content reference with the language the hit was found in; Search builds these from
    /// the response items.
    /// </summary>
    public class ContentInLanguageReference
    {
        public ContentReference ContentLink { get; set; }
        public string Language { get; set; }
    }

    //Graphql  Response
    public class UrlLink
    {
        public int Id { get; set; }
        public string ProviderName { get; set; }
        public int WorkId { get; set; }
    }
    /// <summary>
    /// Parsing target for each hit's Language field; Search copies its Name into
    /// ContentInLanguageReference.
    /// </summary>
    public class Language
    {
        public string Link { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One entry of items. The query's __typename and ContentType fields have no property here, so
    /// parsing ignores them.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
        public Language Language { get; set; }
        public UrlLink ContentLink { get; set; }
    }

    public class ContentData
    {
        public List<Item> Items { get; set; }
    }

    public class SearchResponseData
    {
        public ContentData Content { get; set; }
    }

    /// <summary>
    /// Root of the parsed response, following the data, Content, items nesting.
    /// </summary>
    public class SearchResponse
    {
        public SearchResponseData Data { get; set; }
    }
    /// <summary>
    /// Holds each subclass's area, category, icon and tooltip resource keys, plus the shared result
    /// limit.
    /// </summary>
    public class ContentSearchProviderConstants
    {
        /// <summary>
        /// Maximum hits per GraphQL request, shared by all providers.
        /// </summary>
        public static int GraphQlLimit = 20;
        public static string PageArea = "CMS/pages";
        public static string PageCategory = "/shell/cms/search/pages/category";
        public static string PageContentType = "Page";
        public static string PageToolTipResourceKeyBase = "/shell/cms/search/pages/tooltip";
        public static string PageToolTipContentTypeNameResourceKey = "pagetype";
        public static string PageIconCssClass = "epi-resourceIcon epi-resourceIcon-page";

        public static string BlockArea = "CMS/blocks";
        public static string BlockCategory = "/shell/cms/search/blocks/category";
        public static string BlockContentType = "Block";
        public static string BlockToolTipResourceKeyBase = "/shell/cms/search/blocks/tooltip";
        public static string BlockToolTipContentTypeNameResourceKey = "blocktype";
        public static string BlockIconCssClass = "epi-resourceIcon epi-resourceIcon-block";

        public static string MediaArea = "CMS/files";
        public static string MediaCategory = "/shell/cms/search/files/category";
        public static string MediaContentType = "Media";
        /// <summary>
        /// Empty media tooltip keys mean media results carry no tooltip rows.
        /// </summary>
        public static string MediaToolTipResourceKeyBase = "";
        public static string MediaToolTipContentTypeNameResourceKey = "";
        public static string MediaIconCssClass = "epi-resourceIcon epi-resourceIcon-";
    }
}
