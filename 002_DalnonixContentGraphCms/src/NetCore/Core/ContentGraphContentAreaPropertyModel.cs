using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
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

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    /// An implementation of the ContentAreaPropertyModel that supports on-demand content resolving
    /// </summary>
    public class ContentGraphContentAreaPropertyModel : ContentAreaPropertyModel
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentConverterProvider _contentConverterProvider;
        private readonly IPrincipalAccessor _principalAccessor;
        private readonly IContentAccessEvaluator _accessEvaluator;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IOptions<QueryOptions> _cgOptions;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;

        readonly IPrincipal anonymousPrincipal = new GenericPrincipal(new GenericIdentity("Anonymous"), new string[0]);
        [JsonConstructor]
        internal ContentGraphContentAreaPropertyModel() : this(new PropertyContentArea(), new ConverterContext(new ContentApiOptions(),string.Empty, string.Empty, false, CultureInfo.InvariantCulture))
        {
        }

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

            Value = GetValue(propertyContentArea.Value as ContentArea);
        }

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
        /// Extracts expanded content from a <see cref="PropertyContentArea"/>
        /// </summary>
        protected override IEnumerable<ContentApiModel> ExtractExpandedValue(CultureInfo language)
        {
            var select = string.Join(",", this.ConverterContext.SelectedProperties);
            var cgConverterContext = this.ConverterContext as ContentGraphConverterContext;
            var expandAll = cgConverterContext != null;
            if (cgConverterContext == null)
            {
                // if it's null then we are in a preview requests, or we have bumped into a expansion levels
                // of more than our current expandable levels, so it should be the level we want to start
                // expanding at. E.g. We want to expand two levels, we we hit a deepLevel = 2 then start from 1.
                cgConverterContext = _cgConverterContextFactory.CreateRootExpandableFieldConverterContext(
                ConverterContext,
                ConverterContext.ContentReference,
                select,
                string.Empty,
                1,
                _cgOptions.Value.AllowSyncDraftContent);
            }

            List<ContentApiModel> contentModels = new List<ContentApiModel>();
            var contentIds = Value.Where(x => x.ContentLink != null).Select(x => new ContentReference(x.ContentLink.Id.Value));

            var contents = _contentLoader.GetItems(contentIds, language).ToList();

            if (!cgConverterContext.AllowSyncDraftContent)
            {
                var principal = cgConverterContext.ExcludePersonalizedContent
                    ? VirtualRolePrincipal.CreateWrapper(anonymousPrincipal)
                    : _principalAccessor.Principal;

                contents = contents.Where(x => _accessEvaluator.HasAccess(x, principal, AccessLevel.Read)).ToList();
            }

            if (cgConverterContext.DeepLevels < ContentGraphConverterContext.MaxDeepLevels)
            {
                contentModels = contents.Select(x =>
                             {
                                 var newContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(cgConverterContext, x.ContentLink, select, expandAll ? "*" : string.Empty, _cgOptions.Value.AllowSyncDraftContent);

                                 return ExpandedContentPropertyModel.ExpandProperty(x, newContext, cgConverterContext, _contentConverterProvider, _contentApiModelFilters);
                             })

                             .Where(x => x != null).ToList();
            }

            return contentModels;
        }

        private IEnumerable<ContentAreaItemModel> GetValue(ContentArea contentArea)
        {
            if (contentArea == null)
                return null;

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

        private IEnumerable<ContentAreaItem> FilteredPersonalizedContentItems(ContentArea contentArea)
        {
            return contentArea.Fragments.OfType<ContentFragment>().Select(f => new ContentAreaItem(f));
        }
    }
}
