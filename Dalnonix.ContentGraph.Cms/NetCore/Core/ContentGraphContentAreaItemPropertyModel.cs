/*
 * Fills ExpandedValue for a single content-area item when the request is not a Content Delivery
 * API call. Before doing any work, Expand checks three things: the configured default expand
 * level, the type of the converter context and that context's depth counters. It then takes one of
 * two branches. It either loads and expands the referenced content, or works on the inline block
 * the item carries. Both branches build a child converter context from the current depth, the
 * allowed depth and the sync mode, so nested expansions count against the same limit.
 */
using System.Globalization;
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    public class ContentGraphContentAreaItemPropertyModel : ContentAreaItemPropertyModel, IExcludeFromModelTypeRegistration
    {
        /// <summary>
        /// Kept so Expand can check that the context is a ContentGraphConverterContext, read its
        /// depth limits and pass its ContentReference to the personalization check.
        /// </summary>
        private readonly ConverterContext _converterContext;
        /// <summary>
        /// Used only for referenced content; the inline-block branch uses
        /// _cgConverterContextFactory, which has the same type.
        /// </summary>
        private readonly IContentGraphConverterContextFactory _converterContextFactory;
        private readonly IContentLoader _contentLoader;
        private readonly IContentVersionRepository _contentVersionRepo;
        private readonly IContentConverterResolver _contentConverterResolver;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IRequestEvaluator _requestEvaluator;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        private readonly ConventionRepository _conventionRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly PersonalizedContentValidator _personalizedContentValidator;
        private readonly IOptions<QueryOptions> _queryOptions;

        public ContentGraphContentAreaItemPropertyModel(
            PropertyContentAreaItem propertyContentAreaItem, 
            ConverterContext converterContext, 
            IContentGraphConverterContextFactory converterContextFactory, 
            IContentLoader contentLoader, 
            IContentVersionRepository contentVersionRepo, 
            IContentConverterResolver contentConverterResolver, 
            IEnumerable<IContentApiModelFilter> contentApiModelFilters, 
            IRequestEvaluator requestEvaluator, 
            IContentGraphConverterContextFactory cgConverterContextFactory, 
            ConventionRepository conventionRepository, 
            IContentTypeRepository contentTypeRepository, 
            PersonalizedContentValidator personalizedContentValidator, 
            IOptions<QueryOptions> queryOptions) 
            : base(propertyContentAreaItem, converterContext)
        {
            _converterContext = converterContext;
            _converterContextFactory = converterContextFactory;
            _contentLoader = contentLoader;
            _contentVersionRepo = contentVersionRepo;
            _contentConverterResolver = contentConverterResolver;
            _contentApiModelFilters = contentApiModelFilters;
            _requestEvaluator = requestEvaluator;
            _cgConverterContextFactory = cgConverterContextFactory;
            _conventionRepository = conventionRepository;
            _contentTypeRepository = contentTypeRepository;
            _personalizedContentValidator = personalizedContentValidator;
            _queryOptions = queryOptions;
        }

        /// <summary>
        /// Every early return leaves ExpandedValue as it was, so callers see no expanded value for
        /// that item.
        /// </summary>
        public override void Expand(CultureInfo language)
        {
            if (Value is null) return;

            // Client requests are allowed to use the content api edit point
            if (_requestEvaluator.IsContentDeliveryApiRequest())
            {
                base.Expand(language);
                return;
            }

            // A default expand level of zero turns off expansion for every non-delivery request,
            // whatever the depth counters say.
            if (_queryOptions.Value.ExpandLevel.Default is 0) return;

            // The depth test is strictly greater-than: with CurrentDeepLevels 2 and
            // AllowedDeepLevels 2 the item still expands, with 3 and 2 it stops.
            if (_converterContext is not ContentGraphConverterContext converterContext ||
                converterContext.CurrentDeepLevels > converterContext.AllowedDeepLevels)
            {
                return;
            }

            // An empty or null inline block means the item points to shared content, which has to
            // be loaded rather than read from the item.
            if (InlineBlockPropertyModel.IsNullOrEmpty(Value.InlineBlock))
            {
                // If the content exists neither in the requested language nor in any fallback
                // language, the item is left unexpanded.
                if (!_contentLoader.TryGetContentWithFallback(Value.ContentLink, language, out var content))
                {
                    return;
                }

                // Compares the embedded content with the content currently being converted; when
                // embedding is not allowed, nothing is expanded.
                if (!_personalizedContentValidator.CanEmbed(content.ContentLink, _converterContext.ContentReference))
                {
                    return;
                }

                // The current and allowed depths are passed on unchanged, so any step to the next
                // depth level happens inside the factory.
                var convertContext = _converterContextFactory.CreateExpandableFieldConverterContext(
                  this,
                  converterContext,
                  content?.ContentLink!,
                  string.Empty,
                  fieldsToExpand: "*",
                  converterContext.CurrentDeepLevels,
                  converterContext.AllowedDeepLevels,
                  converterContext.SyncContentVersionMode);

                ExpandedValue = ExpandedContentPropertyModel.ExpandProperty(
                    _contentLoader,
                    _contentVersionRepo,
                    content,
                    convertContext,
                    _contentConverterResolver,
                    _contentApiModelFilters,
                    _conventionRepository,
                    _contentTypeRepository);
            }
            else
            {
                // Sets __typename to the last entry of the block's content-type list, or null if
                // that list is empty, and overwrites any existing value under that key.
                Value.InlineBlock.Properties["__typename"] = Value.InlineBlock.ContentType.LastOrDefault();
                var expandedConverterContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(
                    this,
                    converterContext,
                    Value?.ContentLink?.ToContentReference(),
                    string.Empty,
                    fieldsToExpand: "*",
                    converterContext.CurrentDeepLevels,
                    converterContext.AllowedDeepLevels,
                    converterContext.SyncContentVersionMode);

                // The inline block is flattened before Expand runs, and the result is the model
                // that the filters change and that becomes ExpandedValue.
                var expandedValue = Value.InlineBlock.Flatten().Expand();

                // Only XHtmlStringFilter instances run, in registration order, and they change
                // expandedValue in place before it is assigned.
                _contentApiModelFilters
                    .Where(f => f is XHtmlStringFilter)
                    .ToList()
                    .ForEach(filter => { filter.Filter(expandedValue, expandedConverterContext); });

                ExpandedValue = expandedValue;
            }
        }

    }
}
