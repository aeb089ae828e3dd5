/*
 * Maps a CMS property to its Content Graph property model, choosing the model by the property's
 * runtime type: content areas, page references, content references, link collections, content
 * reference lists, link items and content area items. Each model is built with the dependencies it
 * needs and expanded right away in the context's language, so callers receive models whose
 * expanded values are already filled. When a Content Graph context declines to expand the
 * property, the refusal is logged locally and also sent as a missing-values entry. Other property
 * types fall through and yield null without logging.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.CustomContentPropertyModels.Internal;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    /// <summary>
    /// Converts a <see cref="PropertyData"/> instance to a property model.
    /// </summary>
    public class ContentGraphPropertyConverter : IPropertyConverter
    {
        /// <summary>
        /// Static, so every instance, including one built with the parameterless constructor,
        /// shares the same logger.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ContentGraphPropertyConverter));
        private readonly IContentLoader _contentLoader;
        private readonly IContentVersionRepository _contentVersionRepository;
        /// <summary>
        /// Kept as an accessor and invoked once per built model, so each model gets the resolver
        /// the accessor returns at that moment.
        /// </summary>
        private readonly ServiceAccessor<IContentConverterResolver> _contentConverterResolver;
        private readonly IContentGraphConverterContextFactory _contentGraphConverterContextFactory;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IOptions<QueryOptions> _options;
        private readonly ContentGraphBlockPropertyConverter _blockPropertyConverter;
        private readonly ContentTypeResolver _contentTypeResolver;
        private readonly IRequestEvaluator _requestEvaluator;
        private readonly ConventionRepository _conventionRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly PersonalizedContentValidator _personalizedContentValidator;
        private readonly IContentModelReferenceExpander _contentModelReferenceExpander;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly ILoggingSender _loggingSender;

        /// <summary>
        /// Leaves every injected field null; only the static logger is set.
        /// </summary>
        internal ContentGraphPropertyConverter()
        {
        }

        /// <summary>
        /// Stores the services unchanged. All fields are readonly, so the converter keeps no
        /// per-call state between conversions.
        /// </summary>
        public ContentGraphPropertyConverter(IContentLoader contentLoader,
            IContentVersionRepository contentVersionRepository,
            ServiceAccessor<IContentConverterResolver> contentConverterResolver,
            IContentGraphConverterContextFactory contentGraphConverterContextFactory,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IOptions<QueryOptions> options,
            ContentGraphBlockPropertyConverter blockPropertyConverter,
            ContentTypeResolver contentTypeResolver,
            IRequestEvaluator requestEvaluator,
            ConventionRepository conventionRepository,
            IContentTypeRepository contentTypeRepository,
            PersonalizedContentValidator personalizedContentValidator,
            IContentModelReferenceExpander contentModelReferenceExpander
            , IPermanentLinkMapper permanentLinkMapper
            , ILoggingSender loggingSender
            )
        {
            _contentLoader = contentLoader;
            _contentVersionRepository = contentVersionRepository;
            _contentConverterResolver = contentConverterResolver;
            _contentGraphConverterContextFactory = contentGraphConverterContextFactory;
            _contentApiModelFilters = contentApiModelFilters;
            _options = options;
            _blockPropertyConverter = blockPropertyConverter;
            _contentTypeResolver = contentTypeResolver;
            _requestEvaluator = requestEvaluator;
            _conventionRepository = conventionRepository;
            _contentTypeRepository = contentTypeRepository;
            _personalizedContentValidator = personalizedContentValidator;
            _contentModelReferenceExpander = contentModelReferenceExpander;
            _permanentLinkMapper = permanentLinkMapper;
            _loggingSender = loggingSender;
        }

        /// <summary>
        /// Returns null for unhandled property types and for properties the Content Graph context
        /// refuses to expand; any other result has already been expanded.
        /// </summary>
        public IPropertyModel Convert(PropertyData propertyData, ConverterContext contentMappingContext)
        {
            // Contexts of other types skip the ShouldExpand check entirely, so every property
            // passed with them is converted.
            var isContext = contentMappingContext is ContentGraphConverterContext;

            if (!isContext || contentMappingContext.ShouldExpand(propertyData.Name))
            {
                // A pattern-matching switch takes the first case whose type matches, so the order
                // of cases decides which model a property gets when it could match more than one
                // case.
                switch (propertyData)
                {
                    case PropertyContentArea propertyContentArea:
                        {
                            // Content areas are the only models here that receive the block
                            // property converter and the content type resolver, in addition to the
                            // shared loader, version, filter, convention and personalization
                            // services.
                            var contentAreaProperty = new ContentGraphContentAreaPropertyModel(propertyContentArea, contentMappingContext
                                    , _contentLoader
                                    , _contentVersionRepository
                                    , _contentConverterResolver.Invoke()
                                    , _contentGraphConverterContextFactory
                                    , _contentApiModelFilters
                                    , _options
                                    , _blockPropertyConverter
                                    , _contentTypeResolver
                                    , _requestEvaluator
                                    , _conventionRepository
                                    , _contentTypeRepository
                                    , _personalizedContentValidator
                                    );
                            contentAreaProperty.Expand(contentMappingContext.Language);
                            return contentAreaProperty;
                        }

                    // Page references get the same small set of dependencies as content
                    // references: the reference expander, request evaluator and options, but not
                    // the loader. This case sits above the general content reference case, so keep
                    // that order if the two types can overlap.
                    case PropertyPageReference propertyPageReference:
                        var contentPageReferenceModel = new ContentGraphPageReferencePropertyModel(propertyPageReference, contentMappingContext, _contentModelReferenceExpander, _requestEvaluator, _options);
                        contentPageReferenceModel.Expand(contentMappingContext.Language);
                        return contentPageReferenceModel;

                    // Reached by content references that the page reference case above did not
                    // catch.
                    case PropertyContentReference propertyContentReference:
                        var contentReferenceModel = new ContentGraphContentReferencePropertyModel(propertyContentReference, contentMappingContext, _contentModelReferenceExpander, _requestEvaluator, _options);
                        contentReferenceModel.Expand(contentMappingContext.Language);
                        return contentReferenceModel;

                    // Link collections and link items are the only models given the permanent link
                    // mapper; the collection hands it to the per-link value extraction.
                    case PropertyLinkCollection propertyLinkCollection:
                        var linkCollectionModel = new ContentGraphLinkCollectionPropertyModel(propertyLinkCollection, contentMappingContext, _contentLoader,
                            _contentVersionRepository, _contentConverterResolver.Invoke(), _contentGraphConverterContextFactory, _contentApiModelFilters, _requestEvaluator, _options, _conventionRepository, _contentTypeRepository, _personalizedContentValidator, _permanentLinkMapper);

                        linkCollectionModel.Expand(contentMappingContext.Language);
                        return linkCollectionModel;

                    // Content reference lists take the same services as link collections, except
                    // the permanent link mapper.
                    case PropertyContentReferenceList propertyContentReferenceList:
                        var referenceListModel = new ContentGraphContentReferenceListPropertyModel(propertyContentReferenceList,
                                                                                                                contentMappingContext,
                                                                                                                _contentLoader,
                                                                                                                _contentVersionRepository,
                                                                                                                _contentConverterResolver.Invoke(),
                                                                                                                _contentGraphConverterContextFactory,
                                                                                                                 _contentApiModelFilters,
                                                                                                                _requestEvaluator,
                                                                                                                _options,
                                                                                                                _conventionRepository,
                                                                                                                _contentTypeRepository,
                                                                                                                _personalizedContentValidator);
                        referenceListModel.Expand(contentMappingContext.Language);
                        return referenceListModel;

                    // Link items take the same services as link collections, in a different
                    // parameter order.
                    case PropertyLinkItem propertyLinkItem:
                        var linkItemModel = new ContentGraphLinkItemPropertyModel(propertyLinkItem, contentMappingContext, _contentLoader, _contentVersionRepository,
                                             _contentConverterResolver.Invoke(), _contentApiModelFilters, _contentGraphConverterContextFactory, _requestEvaluator, _conventionRepository, _contentTypeRepository, _personalizedContentValidator, _permanentLinkMapper, _options);

                        linkItemModel.Expand(contentMappingContext.Language);
                        return linkItemModel;

                    // The same converter context factory instance fills two separate parameters of
                    // the content area item model.
                    case PropertyContentAreaItem propertyContentAreaItem:
                        var contentAreaItemModel =
                        new ContentGraphContentAreaItemPropertyModel(propertyContentAreaItem, contentMappingContext,
                            _contentGraphConverterContextFactory, _contentLoader, _contentVersionRepository, _contentConverterResolver.Invoke(), _contentApiModelFilters, _requestEvaluator, _contentGraphConverterContextFactory, _conventionRepository, _contentTypeRepository, _personalizedContentValidator, _options);

                        contentAreaItemModel.Expand(contentMappingContext.Language);
                        return contentAreaItemModel;
                }
            }
            else
            {
                // Reached only when the context is a Content Graph context and ShouldExpand
                // returned false, so the message always reports Context as True. ShouldExpand is
                // evaluated a second time just to build the text.
                var msg = $"Property value {propertyData?.Name}_{propertyData?.Type} is null. Context is {isContext}. ShouldExpand is {contentMappingContext?.ShouldExpand(propertyData?.Name)}";
                Logger?.Error(msg);
                // The same text is also sent under MissingValues at Information level with an
                // empty second argument, while the local log records it as an error.
                _loggingSender?.Send(LoggingType.MissingValues, msg, string.Empty, LoggingLevel.Information);
            }

            // Property types not listed in the switch also end here, without any log entry.
            return null;
        }
    }
}
