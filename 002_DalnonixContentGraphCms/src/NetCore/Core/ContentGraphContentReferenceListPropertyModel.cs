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

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    /// Converter class that's used to convert the property model into an alternative format.
    /// produced by the standard Episerver Content Api
    /// </summary>
    public class ContentGraphContentReferenceListPropertyModel : ContentReferenceListPropertyModel
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentConverterProvider _contentConverterProvider;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IOptions<QueryOptions> _cgOptions;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;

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

            var contentIds = Value.Where(x => x.Id.HasValue).Select(x => new ContentReference(x.Id.Value) { WorkID = x.WorkId.GetValueOrDefault() });

            List<IContent> contents = _contentLoader.GetItems(contentIds, language).ToList();

            //Special logic to expand the fields when you expand at the second level
            //Since this property is in the first level and we need to expand the content we need to know that we have to expand it
            int expansionLevel = cgConverterContext.DeepLevels < ContentGraphConverterContext.MaxDeepLevels ? ContentGraphConverterContext.MaxDeepLevels : cgConverterContext.DeepLevels + 1;

            if (cgConverterContext.DeepLevels < ContentGraphConverterContext.MaxDeepLevels)
            {
                contentModels = contents.Select(x =>
                             {
                                 var converterContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(
                                     cgConverterContext,
                                     x.ContentLink,
                                     select,
                                     expandAll ? "*" : string.Empty,
                                     expansionLevel,
                                     _cgOptions.Value.AllowSyncDraftContent);
                                 return ExpandedContentPropertyModel.ExpandProperty(x, converterContext, cgConverterContext, _contentConverterProvider, _contentApiModelFilters);
                             }).Where(x => x != null).ToList();
            }
            return contentModels;
        }
    }
}
