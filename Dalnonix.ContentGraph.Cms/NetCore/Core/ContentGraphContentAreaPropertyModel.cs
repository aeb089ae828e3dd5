/*
 * Turns a content area property into the Content Graph output model: construction reduces the
 * area's fragments to item references, and expansion later loads and converts the referenced
 * content. GetValue wraps each ContentFragment as a ContentAreaItem and keeps only items with a
 * content link and no allowed roles. For each kept item it records the link parts and the display
 * option. ExtractExpandedValue then loads those items by numeric id and drops the ones the
 * personalized content validator rejects. Unless draft sync is allowed, it also drops items the
 * chosen principal cannot read, and it hands each remaining item, with a child converter context,
 * to ExpandedContentPropertyModel.ExpandProperty.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text.Json.Serialization;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using EPiServer.DataAbstraction;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    /// An implementation of the ContentAreaPropertyModel that supports on-demand content resolving
    /// </summary>
    public class ContentGraphContentAreaPropertyModel : ContentAreaPropertyModel
    {
        /// <summary>
        /// The loader, converter provider, principal accessor, access evaluator, model filters,
        /// options and context factory are stored by the nine-parameter constructor, which every
        /// other constructor chains to.
        /// </summary>
        private readonly IContentLoader _contentLoader;
        private readonly IContentConverterProvider _contentConverterProvider;
        private readonly IPrincipalAccessor _principalAccessor;
        private readonly IContentAccessEvaluator _accessEvaluator;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IOptions<QueryOptions> _cgOptions;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        /// <summary>
        /// These five fields are set only by the fourteen-parameter constructor.
        /// ExtractExpandedValue reads all five, so expansion relies on the model having been built
        /// through that constructor.
        /// </summary>
        private readonly IContentVersionRepository _contentVersionRepo;
        private readonly IContentConverterResolver _contentConverterResolver;
        private readonly ConventionRepository _conventionRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly PersonalizedContentValidator _personalizedContentValidator;

        /// <summary>
        /// A role-less identity named Anonymous. When the context excludes personalized content,
        /// read access is checked against this principal, wrapped for virtual roles, instead of the
        /// current user.
        /// </summary>
        readonly IPrincipal anonymousPrincipal = new GenericPrincipal(new GenericIdentity("Anonymous"), new string[0]);
        /// <summary>
        /// Parameterless form for System.Text.Json. It builds an empty PropertyContentArea and a
        /// default ConverterContext with two empty strings, false and the invariant culture, then
        /// gets its services through the two-parameter constructor.
        /// </summary>
        [JsonConstructor]
        internal ContentGraphContentAreaPropertyModel() : this(new PropertyContentArea(), new ConverterContext(new ContentApiOptions(),string.Empty, string.Empty, false, CultureInfo.InvariantCulture))
        {
        }

        /// <summary>
        /// Resolves the expansion services from the global ServiceLocator.
        /// </summary>
        public ContentGraphContentAreaPropertyModel(
            PropertyContentArea propertyContentArea,
            ConverterContext converterContext) : this(
            propertyContentArea,
            converterContext,
            ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentConverterProvider>(),
            ServiceLocator.Current.GetInstance<IPrincipalAccessor>(),
            ServiceLocator.Current.GetInstance<IContentAccessEvaluator>(),
            ServiceLocator.Current.GetInstance<IContentGraphConverterContextFactory>(),
            ServiceLocator.Current.GetInstance<IEnumerable<IContentApiModelFilter>>(),
            ServiceLocator.Current.GetInstance<IOptions<QueryOptions>>())
        {

            // Replaces Value with the filtered item list. If the property's value is not a
            // ContentArea, Value becomes null rather than an empty list.
            Value = GetValue(propertyContentArea.Value as ContentArea);
        }

        /// <summary>
        /// The base constructor runs first. This overload only stores services and does not
        /// reassign Value.
        /// </summary>
        public ContentGraphContentAreaPropertyModel(
            PropertyContentArea propertyContentArea,
            ConverterContext converterContext,
            IContentLoader contentLoader,
            IContentConverterProvider contentConverterProvider,
            IPrincipalAccessor principalAccessor,
            IContentAccessEvaluator accessEvaluator,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IOptions<QueryOptions> cgOptions)
            : base(propertyContentArea, converterContext)
        {
            _contentLoader = contentLoader;
            _contentConverterProvider = contentConverterProvider;
            _contentApiModelFilters = contentApiModelFilters;
            _principalAccessor = principalAccessor;
            _accessEvaluator = accessEvaluator;
            _cgOptions = cgOptions;
            _cgConverterContextFactory = cgConverterContextFactory;
        }
        /// <summary>
        /// The form the property converter builds: the services for expanding through the Content
        /// Graph converter context factory. Access is checked with the host's principal accessor
        /// and access evaluator, as the other constructors do.
        /// </summary>
        public ContentGraphContentAreaPropertyModel(
            PropertyContentArea propertyContentArea,
            ConverterContext converterContext,
            IContentLoader contentLoader,
            IContentVersionRepository contentVersionRepo,
            IContentConverterResolver contentConverterResolver,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IOptions<QueryOptions> cgOptions,
            ContentGraphBlockPropertyConverter blockPropertyConverter,
            ContentTypeResolver contentTypeResolver,
            IRequestEvaluator requestEvaluator,
            ConventionRepository conventionRepository,
            IContentTypeRepository contentTypeRepository,
            PersonalizedContentValidator personalizedContentValidator)
            : this(propertyContentArea, converterContext, contentLoader, ServiceLocator.Current.GetInstance<IContentConverterProvider>(),
                ServiceLocator.Current.GetInstance<IPrincipalAccessor>(), ServiceLocator.Current.GetInstance<IContentAccessEvaluator>(),
                cgConverterContextFactory, contentApiModelFilters, cgOptions)
        {
            _contentVersionRepo = contentVersionRepo;
            _contentConverterResolver = contentConverterResolver;
            _conventionRepository = conventionRepository;
            _contentTypeRepository = contentTypeRepository;
            _personalizedContentValidator = personalizedContentValidator;
            Value = GetValue(propertyContentArea.Value as ContentArea);
        }

        /// <summary>
        /// Extracts expanded content from a <see cref="PropertyContentArea"/>
        /// </summary>
        protected override IEnumerable<ContentApiModel> ExtractExpandedValue(CultureInfo language)
        {
            // Only a Content Graph context within its allowed depth expands; each item gets a
            // child context one level down from the factory.
            if (ConverterContext is not ContentGraphConverterContext cgConverterContext
                || cgConverterContext.CurrentDeepLevels > cgConverterContext.AllowedDeepLevels)
            {
                // Returns an empty sequence rather than null, and nothing is loaded in this case.
                return Enumerable.Empty<ContentApiModel>();
            }

            // A single GetItems call loads all referenced items in the requested language. Only
            // items that CanEmbed accepts for the content being converted are kept, and ToList
            // materializes the list so the later filters work on the loaded items.
            var contents = _contentLoader.GetItems(ContentIds(), language)
                .Where(x => _personalizedContentValidator.CanEmbed(x.ContentLink, ConverterContext.ContentReference)).ToList();

            // When draft content may be synced, the read-access check is skipped and every
            // embeddable item is expanded.
            if (!_cgOptions.Value.AllowSyncDraftContent)
            {
                // With personalized content excluded, access is judged as an anonymous visitor;
                // otherwise it is judged as the principal the accessor returns.
                var principal = cgConverterContext.ExcludePersonalizedContent
                    ? VirtualRolePrincipal.CreateWrapper(anonymousPrincipal)
                    : _principalAccessor.Principal;

                // Items the chosen principal cannot read are dropped. For example, of three loaded
                // blocks where one grants Read only to editors, an anonymous check leaves two.
                contents = contents.Where(x => _accessEvaluator.HasAccess(x, principal, AccessLevel.Read)).ToList();
            }

            // Each item is expanded with its own context built from the current one, the item's
            // link, an empty select and expand "*". Null expansions are removed, and ToList runs
            // all expansions at once.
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
        /// Only the numeric Id is kept, so an item with Id 42 and WorkId 7 becomes reference 42
        /// with WorkID 0. Items whose link or Id is null are skipped.
        /// </summary>
        private IEnumerable<ContentReference> ContentIds() => Value.Where(x => x.ContentLink?.Id != null).Select(x => new ContentReference(x.ContentLink.Id.Value));

        /// <summary>
        /// Items with an empty content link, or with any allowed roles, are dropped, so
        /// personalized items never appear in Value.
        /// </summary>
        private IEnumerable<ContentAreaItemModel> GetValue(ContentArea contentArea)
        {
            if (contentArea == null)
                return null;

            // DisplayOption is the render setting under the content display option key, converted
            // to a string, or an empty string when the item has none.
            return FilteredPersonalizedContentItems(contentArea)
                .Where(x => !ContentReference.IsNullOrEmpty(x.ContentLink) && (x.AllowedRoles == null || !x.AllowedRoles.Any()))
                .Select(x => new ContentAreaItemModel
                {
                    ContentLink = new ContentModelReference
                    {
                        GuidValue = x.ContentGuid,
                        Id = x.ContentLink.ID,
                        WorkId = x.ContentLink.WorkID,
                        ProviderName = x.ContentLink.ProviderName
                    },
                    DisplayOption = x.RenderSettings.ContainsKey(ContentFragment.ContentDisplayOptionAttributeName)
                        ? x.RenderSettings[ContentFragment.ContentDisplayOptionAttributeName].ToString()
                        : string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Wraps each ContentFragment in a ContentAreaItem and skips fragments of any other type.
        /// Role filtering is left to GetValue.
        /// </summary>
        private IEnumerable<ContentAreaItem> FilteredPersonalizedContentItems(ContentArea contentArea)
        {
            return contentArea.Fragments.OfType<ContentFragment>().Select(f => new ContentAreaItem(f));
        }
    }
}
