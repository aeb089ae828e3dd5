/*
 * Runs the CMS edit-mode search for one kind of content against a GraphQL content service and
 * turns the hits into shell search results. Search builds a client from QueryOptions and sends the
 * unescaped phrase, a numeric id guess and the start page's languages as variables. It also
 * forwards the current user's name and roles as headers. Each returned reference is reloaded as
 * TContentData, converted by CreateSearchResult with an edit URL and tooltips, and deduplicated by
 * content link. Subclasses supply the area, category, icon and resource keys that shape each
 * result.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.Search;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Shell.Web.Mvc.Html;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.UI;
using EPiServer.DataAccess;
using EPiServer.Editor;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.SearchProviders
{
    /// <summary>
    /// TContentData decides which graph hits survive reloading, and TContentType selects the
    /// repository that supplies the localized type name for the tooltip.
    /// </summary>
    public abstract class ContentSearchProviderBase<TContentData, TContentType> : ISearchProvider, ISortable where TContentData : class, IContentData where TContentType : ContentType
    {
        private readonly LocalizationService _localizationService;
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;
        private readonly UIDescriptorRegistry _uiDescriptorRegistry;
        private readonly EditUrlResolver _editUrlResolver;
        private readonly IContentTypeRepository<TContentType> _contentTypeRepository;
        /// <summary>
        /// Supplies the service base address, the experimental flag and the app key and secret that
        /// each Search call uses to build its client.
        /// </summary>
        private readonly QueryOptions _options;
        private readonly IContentRepository _contentRepository;
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly IContentLoader _contentLoader;

        public abstract string Area { get; }
        public abstract string Category { get; }
        /// <summary>
        /// Public and writable, so a caller can replace how edit URLs are built; GetEditUrl always
        /// goes through this delegate.
        /// </summary>
        public Func<TContentData, ContentReference, string, string> EditPath;

        protected ContentSearchProviderBase(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver, IContentTypeRepository<TContentType> contentTypeRepository, UIDescriptorRegistry uiDescriptorRegistry, EditUrlResolver editUrlResolver, QueryOptions options, IContentRepository contentRepository, ISiteDefinitionRepository siteDefinitionRepository, IContentLoader contentLoader)
        {
            // Only these four dependencies are checked here; a null options, repository or loader
            // only shows up once Search first uses it.
            Validator.ThrowIfNull("localizationService", localizationService);
            Validator.ThrowIfNull("siteDefinitionResolver", siteDefinitionResolver);
            Validator.ThrowIfNull("uiDescriptorRegistry", uiDescriptorRegistry);
            Validator.ThrowIfNull("contentTypeRepository", contentTypeRepository);
            this._localizationService = localizationService;
            this._siteDefinitionResolver = siteDefinitionResolver;
            this._uiDescriptorRegistry = uiDescriptorRegistry;
            this._editUrlResolver = editUrlResolver;
            this._contentTypeRepository = contentTypeRepository;
            _options = options;
            _contentRepository = contentRepository;
            _siteDefinitionRepository = siteDefinitionRepository;
            _contentLoader = contentLoader;
            // Default edit path: returns null when no EditUrlResolver was injected, otherwise the
            // edit view URL for the content's own ContentLink, pinned to languageName when that
            // name is not blank.
            this.EditPath = (TContentData contentData, ContentReference contentLink, string languageName) =>
            {
                if (this._editUrlResolver == null)
                {
                    return (string)null;
                }

                var editUrlArguments = new EditUrlArguments();
                if (!string.IsNullOrWhiteSpace(languageName))
                {
                    // GetCultureInfo throws for an unknown culture name, so languageName must be a
                    // valid culture such as "sv" or "en-US".
                    editUrlArguments.Language = CultureInfo.GetCultureInfo(languageName);
                }

                return this._editUrlResolver.GetEditViewUrl(((IContent)contentData).ContentLink, editUrlArguments).ToString();
            };
        }

        /// <summary>
        /// Attempt to convert the given query into an integer value (put into ParsedContentLink)
        /// and produce a query value that is properly unescaped.  For example, if the incoming "query"
        /// string is contentID:1234, then an integer value of 1234 will be stored in ParsedContentLink.
        /// In addition, this has the side effect of producing an "un-escaped" version of the query.  The query
        /// arriving from Dalnonix CMS will always be escaped to prevent potentially malicious characters
        /// from being used in a query.  For example, the above string "contentID:1234" would turn into
        /// "contentID\\:1234".  The Regex.Unescape will convert it back into the original, which is needed
        /// in order for full text searches to work as expected.
        /// </summary>
        private void ParseContentIdAndUnescapeSpecialChars(string query, out int convertedInt, out string newQuery)
        {
            // These defaults stand for a null query: no id (0) and an empty phrase.
            convertedInt = 0;
            newQuery = "";
            if (query != null)
            {
                // The whole string must be an integer: "1234" gives 1234, while "contentID:1234"
                // or "news" fails and leaves convertedInt at 0, which TryParse sets on failure.
                Int32.TryParse(query, out convertedInt);
                // Unescaping runs whether or not the parse succeeded, e.g. contentID\:1234 becomes
                // contentID:1234 so full-text matching sees the real characters.
                newQuery = System.Text.RegularExpressions.Regex.Unescape(query);
            }
        }


        public virtual IEnumerable<SearchResult> Search(Query query)
        {
            // bool.ToString gives "True" or "False", which is lowered so the URL reads e.g.
            // {BaseAddress}/content/v2?experimental=true.
            var enableExperimental = _options.EnableExperimental.ToString().ToLower();
            var url = $"{_options.BaseAddress}/content/v2?experimental={enableExperimental}";

            var appKey = _options.AppKey;
            var secret = _options.Secret;
            // A new client is created for each search, using the app key and secret from options.
            var graphQlClient = new GraphQLClient(url, appKey, secret);
            int parsedContentLink;
            string newQuery;

            // after user escapes characters, put the special characters back into the string so that full text queries
            // will work as expected, and also attempt to convert the string into int (for contentID searches).
            ParseContentIdAndUnescapeSpecialChars(query.SearchQuery, out parsedContentLink, out newQuery);
            

            // fetch the start page and its language versions
            var firstStartPage = _siteDefinitionRepository.List().Select((SiteDefinition s) => s.StartPage)
                .First();
            // Languages come only from the first site's start page, and First throws when no site
            // is defined. Names swap hyphens for underscores, so "en-US" becomes "en_US" while
            // "sv" stays "sv".
            var existingLanguages = _contentLoader.Get<PageData>(firstStartPage).ExistingLanguages.Select((CultureInfo s) => s.Name.Replace("-", "_")).ToArray();
            // These property names must match the $limit, $locale, $searchPhrase and $searchId
            // variables declared in BuildGraphQlQuery; limit caps the hits at GraphQlLimit.
            var searchResponseData = new
            {
                limit = ContentSearchProviderConstants.GraphQlLimit,
                locale = existingLanguages,
                searchPhrase = newQuery,
                searchId = parsedContentLink
            };
            
            // Reads the user from HttpContext.Current, so Search needs an active HTTP request.
            var pincipal = new ClaimsPrincipal(HttpContext.Current.User);
            var claimUserName = pincipal.Claims;
            // send user name and roles to CG request headers
            var username = (from c in claimUserName
                where c.Type == ClaimTypes.Name
                select c.Value).FirstOrDefault();
            // Role claims are matched by the standard role claim type URI and deduplicated;
            // username above is null when the principal has no Name claim.
            var roles = (from c in claimUserName
                where c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role"
                select c.Value).Distinct();

            // e.g. roles WebEditors and WebAdmins go out as CG-Roles: WebEditors,WebAdmins; with
            // no roles the header value is empty.
            var customHeaders = GetAuthRequestHeaders.GetCustomRequestHeaders(username, roles);

            var rawSearchResponse = graphQlClient.Query(BuildGraphQlQuery(), searchResponseData, customHeaders);

            // The JSON must follow the data.Content.items shape modelled in SearchModels.
            var searchResponse = JsonConvert.DeserializeObject<SearchResponse>(rawSearchResponse);

            // A response with no data or no Content gives no results instead of an error;
            // otherwise each item becomes a ContentReference built from its id, work id and
            // provider name, paired with its language name.
            var contentInLanguageReferences = searchResponse.Data?.Content == null
                ? new List<ContentInLanguageReference>()
                : searchResponse.Data.Content.Items.Select((item) => new ContentInLanguageReference
                {
                    ContentLink = new ContentReference(item.ContentLink.Id, item.ContentLink.WorkId, item.ContentLink.ProviderName, true),
                    Language = item.Language.Name
                });
            
            // The chain is lazy: loads and result creation run only when the caller enumerates,
            // and again on every enumeration. After nulls are removed, results are grouped by the
            // Id metadata (the content link string) and the first is kept, so English and Swedish
            // hits on content 42 give one result.
            var searchResults = contentInLanguageReferences.Select((ContentInLanguageReference res) =>
            {
                TContentData contentData;
                // TryGet fails for missing content and for content that is not TContentData, so a
                // page hit is dropped by the block and media providers and vice versa.
                if (!_contentRepository.TryGet(res.ContentLink, out contentData))
                {
                    return null;
                }

                return CreateSearchResult(contentData);
            }).Where(res => res != null).GroupBy(res => res.Metadata["Id"]).Select((res) => res.FirstOrDefault());
            return searchResults;
        }

        /// <summary>
        /// Name matches get boost 10 and are also tried as prefixes; a ContentType pattern, full
        /// text and an exact content id are the other alternatives. The _and block keeps only items
        /// with a parent or content id and with IsCommonDraft true, sorted by Name ascending. The
        /// requested fields are the ones SearchModels maps.
        /// </summary>
        private static string BuildGraphQlQuery()
        {
            return @"query SearchProvider(
                    $limit: Int
                    $locale: [Locales]
                    $searchPhrase: String
                    $searchId: Int
                ){
                    Content(
                        orderBy: {
                          Name: ASC
                        }
                        locale: $locale
                        limit: $limit
                        where: {
                            _or: [
                                { Name: { boost: 10, contains: $searchPhrase } }
                                { Name: { startsWith: $searchPhrase } }
                                { ContentType: { like: ""%${searchPhrase}%"" } }
                                { _fulltext: { contains: $searchPhrase } }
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
        /// Gets the URL from EditPath, passing the language name for localizable content. It clears
        /// onCurrentHost when the site that owns the content has a different SiteUrl than
        /// SiteDefinition.Current, e.g. content on a second site found while working in the first.
        /// </summary>
        private string GetEditUrl(TContentData contentData, out bool onCurrentHost)
        {
            ContentReference contentLink = ((IContent)contentData).ContentLink;
            string empty = string.Empty;
            if (contentData is ILocalizable localizable)
            {
                empty = localizable.Language.Name;
            }
            
            string text = EditPath(contentData, contentLink, empty);
            onCurrentHost = true;
            if (_siteDefinitionResolver.GetByContent(contentLink, true, true).SiteUrl != SiteDefinition.Current.SiteUrl)
            {
                onCurrentHost = false;
            }

            return text;
        }
        
        /// <summary>
        /// Builds one shell result. The title is the HTML-encoded content name. Metadata holds the
        /// content and parent links, the host flag, the UI type identifier and the short language
        /// name. Language shows the native language name, and tooltips are added last.
        /// </summary>
        private SearchResult CreateSearchResult(TContentData contentData)
        {
            Validator.ThrowIfNull("contentData", contentData);
            IContent content = contentData as IContent;
            ILocalizable localizable = contentData as ILocalizable;
            IChangeTrackable changeTracking = contentData as IChangeTrackable;
            TContentType val = _contentTypeRepository.Load(content.ContentTypeID);
            
            if (content == null)
            {
                throw new ArgumentException($"Argument {"contentData"} must implement interface EPiServer.Core.IContent");
            }

            // Non-localizable content, or content without a language, leaves both names empty.
            string shortIsoLanguageName = string.Empty;
            string nativeLanguageName = string.Empty;
            if (localizable != null)
            {
                shortIsoLanguageName = ((localizable.Language != null) ? localizable.Language.Name : string.Empty);
                nativeLanguageName = ((localizable.Language != null) ? localizable.Language.NativeName : string.Empty);
            }

            SearchResult searchResult = new SearchResult(GetEditUrl(contentData, out var onCurrentHost), HttpUtility.HtmlEncode(content.Name))
            {
                IconCssClass = IconCssClass,
                Metadata = 
                {
                    { 
                        "Id",
                        content.ContentLink.ToString()
                    },
                    { 
                        "ParentId",
                        content.ParentLink.ToString()
                    },
                    { 
                        "IsOnCurrentHost",
                        onCurrentHost ? "true" : "false"
                    },
                    { 
                        "TypeIdentifier",
                        content.GetTypeIdentifier(_uiDescriptorRegistry)
                    },
                    {
                        "LanguageBranch",
                        shortIsoLanguageName
                    }
                },
                Language = nativeLanguageName
            };
            CreateToolTip(content, changeTracking, searchResult, val);
            return searchResult;
        }
        /// <summary>
        /// Adds tooltip rows, each pairing a label localized under ToolTipResourceKeyBase with a
        /// value; an empty base key, as media uses, adds nothing at all.
        /// </summary>
        private void CreateToolTip(IContent content, IChangeTrackable changeTracking, SearchResult result, TContentType contentType)
        {
            if (string.IsNullOrEmpty(this.ToolTipResourceKeyBase))
            {
                return;
            }
            // e.g. base "/shell/cms/search/pages/tooltip" gives the label key
            // "/shell/cms/search/pages/tooltip/id".
            string key = string.Format(CultureInfo.InvariantCulture, "{0}/id", this.ToolTipResourceKeyBase);
            ContentReference contentLink = content.ContentLink;
            ToolTipElement item = new ToolTipElement(_localizationService.GetString(key), contentLink.ToString());
            result.ToolTipElements.Add(item);
            // Changed and created rows appear only for content that implements IChangeTrackable.
            if (changeTracking != null)
            {
                string key2 = string.Format(CultureInfo.InvariantCulture, "{0}/changed", this.ToolTipResourceKeyBase);
                ContentReference contentLink2 = content.ContentLink;
                ToolTipElement item2 = new ToolTipElement(_localizationService.GetString(key2), contentLink2.ToString());
                result.ToolTipElements.Add(item2);
                string key3 = string.Format(CultureInfo.InvariantCulture, "{0}/created", this.ToolTipResourceKeyBase);
                ContentReference contentLink3 = content.ContentLink;
                ToolTipElement item3 = new ToolTipElement(_localizationService.GetString(key3), contentLink3.ToString());
                result.ToolTipElements.Add(item3);
            }
            if (!string.IsNullOrEmpty(this.ToolTipContentTypeNameResourceKey))
            {
                // e.g. "/shell/cms/search/blocks/tooltip/blocktype"; the value is the HTML-encoded
                // localized type name, or empty when contentType is null.
                string key4 = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", (object)this.ToolTipResourceKeyBase, (object)this.ToolTipContentTypeNameResourceKey);
                ToolTipElement item4 = new ToolTipElement(this._localizationService.GetString(key4), contentType != null ? HttpUtility.HtmlEncode(contentType.LocalizedName) : string.Empty);
                result.ToolTipElements.Add(item4);
            }
        }
        protected abstract string IconCssClass { get; }
        /// <summary>
        /// Defaults to empty; each shown subclass overrides it with its kind name.
        /// </summary>
        protected virtual string ContentType
        {
            get
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// An empty value here makes CreateToolTip return before adding any row.
        /// </summary>
        protected virtual string ToolTipResourceKeyBase
        {
            get
            {
                return string.Empty;
            }
        }
        protected virtual string ToolTipContentTypeNameResourceKey
        {
            get
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Fixed order value for ISortable, the same for every subclass.
        /// </summary>
        public int SortOrder
        {
            get
            {
                return 100;
            }
        }
        /// <summary>
        /// Gives subclasses the injected service so their Category can localize its resource key.
        /// </summary>
        protected LocalizationService LocalizationService
        {
            get
            {
                return this._localizationService;
            }
        }
    }

    /// <summary>
    /// Pairs a reference built from a graph hit with the language name the graph reported for it.
    /// </summary>
    public class ContentInLanguageReference
    {
        public ContentReference ContentLink { get; set; }
        public string Language { get; set; }
    }
}
