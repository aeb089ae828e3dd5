using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    /// Converter class that's used to convert the property model into an alternative format.
    /// produced by the standard Episerver Content Api
    /// </summary>
    public class ContentGraphContentReferencePropertyModel : ContentReferencePropertyModel
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentConverterProvider _contentConverterProvider;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;
        private readonly IOptions<QueryOptions> _cgOptions;

        public ContentGraphContentReferencePropertyModel(
            PropertyContentReference propertyContentReference,
            ConverterContext converterContext) : this(
            propertyContentReference,
            converterContext,
            ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentConverterProvider>(),
            ServiceLocator.Current.GetInstance<IContentGraphConverterContextFactory>(),
            ServiceLocator.Current.GetInstance<IEnumerable<IContentApiModelFilter>>(),
            ServiceLocator.Current.GetInstance<IOptions<QueryOptions>>())
        {
        }

        public ContentGraphContentReferencePropertyModel(
            PropertyContentReference propertyContentReference,
            ConverterContext converterContext,
            IContentLoader contentLoader,
            IContentConverterProvider contentConverterProvider,
            IContentGraphConverterContextFactory cgConverterContextFactory,
            IEnumerable<IContentApiModelFilter> contentApiModelFilters,
            IOptions<QueryOptions> cgOptions)
            : base(propertyContentReference, converterContext)
        {
            _contentLoader = contentLoader;
            _contentConverterProvider = contentConverterProvider;
            _contentApiModelFilters = contentApiModelFilters;
            _cgOptions = cgOptions;
            _cgConverterContextFactory = cgConverterContextFactory;
        }

        protected override ContentApiModel ExtractExpandedValue(CultureInfo language)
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

            ContentApiModel contentModel = null;

            if (this.Value == null || !this.Value.Id.HasValue)
            {
                return contentModel;
            }

            var contentId = new ContentReference(this.Value.Id.Value);
            contentId.WorkID = this.Value.WorkId.GetValueOrDefault();

            var content = _contentLoader.Get<IContent>(contentId, language);

            if (content == null)
            {
                return contentModel;
            }
            // This is the final level were the properties need to expand the content of the expanded item
            // Set deep level in the converter context above MaxDeepLevels to trigger expansion of last level
            // Two levels of expansion will result in deep level 4
            // Only one level of expansion will result in deep level 3
            int expansionLevel = cgConverterContext.DeepLevels < ContentGraphConverterContext.MaxDeepLevels ? ContentGraphConverterContext.MaxDeepLevels : cgConverterContext.DeepLevels + 1;
            var newContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(cgConverterContext, content.ContentLink, select, expandAll ? "*" : string.Empty, expansionLevel, _cgOptions.Value.AllowSyncDraftContent);

            if (newContext.DeepLevels <= ContentGraphConverterContext.MaxDeepLevels)
            {
                return ExpandedContentPropertyModel.ExpandProperty(content, newContext, cgConverterContext, _contentConverterProvider, _contentApiModelFilters);
            }

            return contentModel;
        }
    }
}
