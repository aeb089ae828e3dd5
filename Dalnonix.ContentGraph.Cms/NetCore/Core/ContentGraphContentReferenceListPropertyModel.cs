/*
 * Turns a content reference list property into the Content Graph output model and expands the
 * referenced items on demand. The base ContentReferenceListPropertyModel supplies Value, and
 * ExtractExpandedValue turns its entries into references that keep the work id. It loads them in
 * the requested language, keeps those the personalized content validator accepts, and passes each
 * with a child converter context to ExpandedContentPropertyModel.ExpandProperty. Unlike the
 * content area model, it makes no read-access check.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    /// Converter class that's used to convert the property model into an alternative format.
    /// produced by the standard Episerver Content Api
    /// </summary>
    public class ContentGraphContentReferenceListPropertyModel : ContentReferenceListPropertyModel
    {
        /// <summary>
        /// Stored by the seven-parameter constructor, which both other constructors chain to.
        /// </summary>
        private readonly IContentLoader _contentLoader;
        private readonly IContentConverterProvider _contentConverterProvider;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IOptions<QueryOptions> _cgOptions;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        /// <summary>
        /// These five fields are set only by the twelve-parameter constructor. ExtractExpandedValue
        /// reads all five, so expansion depends on that constructor having been used.
        /// </summary>
        private readonly IContentVersionRepository _contentVersionRepo;
        private readonly IContentConverterResolver _contentConverterResolver;
        private readonly ConventionRepository _conventionRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly PersonalizedContentValidator _personalizedContentValidator;

        /// <summary>
        /// Resolves the services from the global ServiceLocator.
        /// </summary>
        public ContentGraphContentReferenceListPropertyModel(
            PropertyContentReferenceList propertyContentReferenceList,
            ConverterContext converterContext) : this(
            propertyContentReferenceList,
            converterContext,
            ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentConverterProvider>(),
            ServiceLocator.Current.GetInstance<IContentGraphConverterContextFactory>(),
            ServiceLocator.Current.GetInstance<IEnumerable<IContentApiModelFilter>>(),
            ServiceLocator.Current.GetInstance<IOptions<QueryOptions>>())
        {
        }

        /// <summary>
        /// Value is left to the base constructor; this overload only stores services.
        /// </summary>
        public ContentGraphContentReferenceListPropertyModel(
            PropertyContentReferenceList propertyContentReferenceList,
            ConverterContext converterContext,
            IContentLoader contentLoader,
            IContentConverterProvider contentConverterProvider,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IOptions<QueryOptions> cgOptions)
            : base(propertyContentReferenceList, converterContext)
        {
            _contentLoader = contentLoader;
            _contentConverterProvider = contentConverterProvider;
            _contentApiModelFilters = contentApiModelFilters;
            _cgOptions = cgOptions;
            _cgConverterContextFactory = cgConverterContextFactory;
        }

        /// <summary>
        /// The form the property converter builds: the services for expanding through the Content
        /// Graph converter context factory.
        /// </summary>
        public ContentGraphContentReferenceListPropertyModel(
            PropertyContentReferenceList propertyContentReferenceList,
            ConverterContext converterContext,
            IContentLoader contentLoader,
            IContentVersionRepository contentVersionRepo,
            IContentConverterResolver contentConverterResolver,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IRequestEvaluator requestEvaluator,
            IOptions<QueryOptions> cgOptions,
            ConventionRepository conventionRepository,
            IContentTypeRepository contentTypeRepository,
            PersonalizedContentValidator personalizedContentValidator)
            : this(propertyContentReferenceList, converterContext, contentLoader, ServiceLocator.Current.GetInstance<IContentConverterProvider>(),
                cgConverterContextFactory, contentApiModelFilters, cgOptions)
        {
            _contentVersionRepo = contentVersionRepo;
            _contentConverterResolver = contentConverterResolver;
            _conventionRepository = conventionRepository;
            _contentTypeRepository = contentTypeRepository;
            _personalizedContentValidator = personalizedContentValidator;
        }

        protected override IEnumerable<ContentApiModel> ExtractExpandedValue(CultureInfo language)
        {
            // Only a Content Graph context within its allowed depth expands; each item gets a
            // child context one level down from the factory.
            if (ConverterContext is not ContentGraphConverterContext cgConverterContext
                || cgConverterContext.CurrentDeepLevels > cgConverterContext.AllowedDeepLevels)
            {
                // Returns an empty sequence, not null, when the context is not a Content Graph
                // context or its depth is past the allowed limit.
                return Enumerable.Empty<ContentApiModel>();
            }

            // A single GetItems call loads all referenced items in the requested language, and
            // items that CanEmbed rejects for the content being converted are dropped. Read access
            // is not checked here.
            var contents = _contentLoader.GetItems(ContentIds(), language)
                .Where(x => _personalizedContentValidator.CanEmbed(x.ContentLink, ConverterContext.ContentReference)).ToList();

            // Each item is expanded with a child context carrying its link, an empty select and
            // expand "*". Null expansions are removed, and ToList evaluates them immediately.
            return contents.Select(x => ExpandedContentPropertyModel.ExpandProperty(
                    _contentLoader,
                    _contentVersionRepo,
                    x,
                    _cgConverterContextFactory.CreateExpandableFieldConverterContext(this, cgConverterContext, x.ContentLink, string.Empty, "*",
                        cgConverterContext.CurrentDeepLevels, cgConverterContext.AllowedDeepLevels, _cgOptions.Value.ContentVersionSyncMode),
                    _contentConverterResolver,
                    _contentApiModelFilters,
                    _conventionRepository,
                    _contentTypeRepository))
                .Where(x => x != null).ToList();
        }

        /// <summary>
        /// Entries without an Id are skipped. The work id is kept and defaults to 0, so Id 12 with
        /// WorkId 5 becomes reference 12 with WorkID 5, and Id 12 with no WorkId becomes reference
        /// 12 with WorkID 0.
        /// </summary>
        private IEnumerable<ContentReference> ContentIds() => Value.Where(x => x.Id.HasValue).Select(x => new ContentReference(x.Id.Value) { WorkID = x.WorkId.GetValueOrDefault() });
    }
}
