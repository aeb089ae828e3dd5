/*
 * Converts a link collection property into link nodes when it is constructed and, on expansion,
 * loads the content each link points to and converts it into nested content models. The language
 * used for each link comes from a map filled during construction and keyed by the link's href.
 * Expansion is skipped when the expand level is zero or the context depth exceeds its limit, and
 * Content Delivery API requests use the base behaviour instead. Child contexts reuse the parent's
 * depth counters without changing them.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core.CustomContentPropertyModels.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class ContentGraphLinkCollectionPropertyModel :
    LinkCollectionPropertyModel,
    IExcludeFromModelTypeRegistration
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentVersionRepository _contentVersionRepo;
        private readonly IContentConverterResolver _contentConverterResolver;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        private readonly IOptions<QueryOptions> _cgOptions;
        private readonly IRequestEvaluator _requestEvaluator;
        private readonly ConventionRepository _conventionRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly PersonalizedContentValidator _personalizedContentValidator;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        /// <summary>
        /// Maps each href to the language id returned while reading that link. The first link with
        /// a given href wins, so later duplicates reuse its language.
        /// </summary>
        private readonly Dictionary<string, string> _languageQueryParameters = new();

        public ContentGraphLinkCollectionPropertyModel(
            PropertyLinkCollection propertyLinkCollection
            , ConverterContext converterContext
            , IContentLoader contentLoader
            , IContentVersionRepository contentVersionRepo
            , IContentConverterResolver contentConverterResolver
            , IContentGraphConverterContextFactory cgConverterContextFactory
            , IEnumerable<IContentApiModelFilter> contentApiModelFilters
            , IRequestEvaluator requestEvaluator
            , IOptions<QueryOptions> cgOptions
            , ConventionRepository conventionRepository
            , IContentTypeRepository contentTypeRepository
            , PersonalizedContentValidator personalizedContentValidator
            , IPermanentLinkMapper permanentLinkMapper) : base(propertyLinkCollection, converterContext)
        {
            _contentLoader = contentLoader;
            _contentVersionRepo = contentVersionRepo;
            _contentConverterResolver = contentConverterResolver;
            _contentApiModelFilters = contentApiModelFilters;
            _cgOptions = cgOptions;
            _cgConverterContextFactory = cgConverterContextFactory;
            _requestEvaluator = requestEvaluator;
            _conventionRepository = conventionRepository;
            _contentTypeRepository = contentTypeRepository;
            _personalizedContentValidator = personalizedContentValidator;
            _permanentLinkMapper = permanentLinkMapper;

            // Value must be filled here because ExpandLinkItems iterates it and reads the language
            // map built in the same pass.
            SetValue(propertyLinkCollection, converterContext);
        }

        protected override IEnumerable<ContentApiModel> ExtractExpandedValue(CultureInfo language)
        {
            if (_requestEvaluator.IsContentDeliveryApiRequest())
            {
                return base.ExtractExpandedValue(language);
            }

            if (_cgOptions.Value.ExpandLevel.Default == 0)
            {
                return Enumerable.Empty<ContentApiModel>();
            }

            // A context of any other type cannot carry depth, so it gets no expansion. Because the
            // check is strictly greater, a current depth of 2 with a limit of 2 still expands.
            if (ConverterContext is not ContentGraphConverterContext contentGraphConverterContext
                || contentGraphConverterContext.CurrentDeepLevels > contentGraphConverterContext.AllowedDeepLevels)
            {
                return Enumerable.Empty<ContentApiModel>();
            }

            // ToList runs the lazy iterator now, so all content loading happens within this call
            // rather than when the result is enumerated later.
            return ExpandLinkItems(language, contentGraphConverterContext).ToList();
        }

        private void SetValue(PropertyLinkCollection propertyLinkCollection, ConverterContext converterContext)
        {
            // A null or empty link list becomes an empty list, never null, so expansion can
            // iterate Value without a check.
            if (propertyLinkCollection.Links == null || propertyLinkCollection.Links.Count == 0)
            {
                Value = new List<LinkItemNode>();
                return;
            }

            var linkItemValues = new List<LinkItemNode>(propertyLinkCollection.Links.Count);
            foreach (var linkItem in propertyLinkCollection.Links)
            {
                // Links whose value comes back null are dropped. Links without an href are kept
                // but get no language entry.
                var linkItemValue = ContentGraphLinkItemPropertyModel.GetValue(linkItem, _permanentLinkMapper, _contentLoader, converterContext, out var languageId);
                if (linkItemValue is not null)
                {
                    linkItemValues.Add(linkItemValue);

                    if (linkItemValue.Href is not null)
                    {
                        _ = _languageQueryParameters.TryAdd(linkItemValue.Href, languageId);
                    }
                }
            }

            Value = linkItemValues;
        }

        private IEnumerable<ContentApiModel> ExpandLinkItems(CultureInfo language, ContentGraphConverterContext contentGraphConverterContext)
        {
            foreach (var linkItem in Value)
            {
                // Links without a content id have nothing to load and are skipped.
                if (linkItem?.ContentLink?.Id == null)
                {
                    continue;
                }

                // A missing work id becomes 0, which addresses the item itself rather than a
                // specific version.
                var contentLink = ContentReferenceUtils.Create(
                    linkItem.ContentLink.Id.Value,
                    linkItem.ContentLink.WorkId ?? 0,
                    linkItem.ContentLink.ProviderName);

                var linkItemWithLanguageAppended = language;
                string languageId = null;

                // Example: expanding in en a link whose recorded language is sv loads the content
                // in sv. A recorded en, EN or empty value keeps the requested culture.
                if (linkItem.Href is not null && _languageQueryParameters.TryGetValue(linkItem.Href, out languageId) && !string.IsNullOrEmpty(languageId) && !language.Name.Equals(languageId, StringComparison.OrdinalIgnoreCase))
                {
                    linkItemWithLanguageAppended = CultureInfo.GetCultureInfo(languageId);
                }

                // First the chosen culture is tried with fallback. Only when that fails, and the
                // link has an href but no non-empty recorded language, does a plain load without a
                // language run. Content that cannot be loaded, or that the personalization
                // validator forbids embedding in the current content, is skipped.
                if ((
                    !_contentLoader.TryGetContentWithFallback(contentLink, linkItemWithLanguageAppended, out var content) &&
                    (linkItem.Href is null || !string.IsNullOrEmpty(languageId) || !_contentLoader.TryGet(contentLink, out content))
                    ) || !_personalizedContentValidator.CanEmbed(content.ContentLink, ConverterContext.ContentReference))
                {
                    continue;
                }

                // Select is empty and expand is * for every linked item, and the depth values are
                // copied from the parent unchanged.
                var childConverterContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(
                    this,
                    contentGraphConverterContext,
                    content.ContentLink,
                    string.Empty,
                    "*",
                    contentGraphConverterContext.CurrentDeepLevels,
                    contentGraphConverterContext.AllowedDeepLevels,
                    _cgOptions.Value.ContentVersionSyncMode
                    );

                var expandedValue = ExpandedContentPropertyModel.ExpandProperty(_contentLoader,
                    _contentVersionRepo,
                    content,
                    childConverterContext,
                    _contentConverterResolver,
                    _contentApiModelFilters,
                    _conventionRepository,
                    _contentTypeRepository);

                // Null results are skipped, so the output can be shorter than the link list.
                if(expandedValue is null)
                {
                    continue;
                }

                yield return expandedValue;
            }
        }
    }
}
