/*
 * Turns a PropertyLinkItem into a LinkItemNode and can expand the content item the link points to
 * into a ContentApiModel. The constructor copies the link's href, title, target and text, and
 * resolves its services only when a link exists. Expand fills ExpandedValue by loading the linked
 * content and converting it under a ContentGraph converter context whose depth is capped. Flatten
 * then attaches that model to the node's ContentLink, so Expand has to run before Flatten for the
 * expansion to appear in the output.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ContentApi.Core.Serialization.Models.Internal;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using Dalnonix.ContentGraph.Cms.Core;
using System.Collections.Generic;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.CustomContentPropertyModels
{
    /// <summary>
    /// Expands link items and their referenced content items
    /// </summary>
    public class ContentGraphLinkItemPropertyModel : PersonalizablePropertyModel<LinkItemNode, PropertyLinkItem>, IExpandableProperty<ContentApiModel>
    {
        private readonly PropertyLinkItem _propertyLinkItem;
        private readonly IContentExpander _contentExpander;
        /// <summary>
        /// These services stay null when the property has no link, because the constructor returns
        /// early.
        /// </summary>
        private readonly IContentLoader _contentLoader;
        private readonly IContentConverterProvider _contentConverterProvider;
        private readonly IEnumerable<IContentApiModelFilter> _contentApiModelFilters;
        private readonly IContentGraphConverterContextFactory _cgConverterContextFactory;

        public ContentGraphLinkItemPropertyModel(
            PropertyLinkItem propertyLinkItem,
            ConverterContext converterContext) : base(propertyLinkItem, converterContext)
        {
            _propertyLinkItem = propertyLinkItem;
            var linkData = _propertyLinkItem.Link;
            // With no link, Value is left unset, so Expand returns at its null check and never
            // reaches the unresolved services.
            if (linkData == null)
            {
                return;
            }
            Value = new LinkItemNode(linkData.Href, linkData.Title, linkData.Target, linkData.Text);
            _contentLoader = ServiceLocator.Current.GetInstance<IContentLoader>();
            _contentConverterProvider = ServiceLocator.Current.GetInstance<IContentConverterProvider>();
            _contentApiModelFilters = ServiceLocator.Current.GetInstance<IEnumerable<IContentApiModelFilter>>();
            _cgConverterContextFactory = ServiceLocator.Current.GetInstance<IContentGraphConverterContextFactory>();
        }

        /// <inheritdoc/>
        public void Expand(CultureInfo language)
        {
            // Content management requests keep the plain link node and are never expanded.
            if (Value == null || ConverterContext.IsContentManagementRequest)
            {
                return;
            }
            ExpandedValue = ExtractExpandedValue(language);
        }

        protected virtual ContentApiModel ExtractExpandedValue(CultureInfo language)
        {
            // Selected properties are passed on as one comma-separated string, for example
            // "name,url".
            string selectedProperties = string.Join(",", ConverterContext.SelectedProperties);
            // A context that is already a ContentGraph one makes the nested conversion expand all
            // fields with "*". Otherwise it passes an empty expand string.
            bool expandAll = ConverterContext is ContentGraphConverterContext;
            ContentGraphConverterContext cgCurrentConverterContext = ConverterContext as ContentGraphConverterContext;
            // Without a ContentGraph context, a root context is built for the current content at
            // deep level 1 with draft syncing enabled.
            if (cgCurrentConverterContext == null)
            {
                cgCurrentConverterContext = _cgConverterContextFactory.CreateRootExpandableFieldConverterContext(ConverterContext,
                                                                                                                 ConverterContext.ContentReference,
                                                                                                                 selectedProperties,
                                                                                                                 "",
                                                                                                                 1,
                                                                                                                 true);
            }
            var expandedValue = default(ContentApiModel);
            var contentLink = Value?.ContentLink;
            // A node without a content link id has nothing to load and yields null.
            if (contentLink == null || contentLink.Id == null)
            {
                return expandedValue;
            }
            // A missing work id becomes 0 through GetValueOrDefault.
            var linkedContentReference = new ContentReference(contentLink.Id.Value) { WorkID = contentLink.WorkId.GetValueOrDefault() };
            var linkedContent = _contentLoader.Get<IContent>(linkedContentReference, language);

            // A null result from the loader yields null rather than an exception.
            if (linkedContent == null)
            {
                return expandedValue;
            }
            // The nested depth is at least 3 and otherwise one more than the current depth. A
            // current depth of 1 or 2 gives 3, 3 gives 4, and 5 gives 6.
            var deepLevel = cgCurrentConverterContext.DeepLevels < 3 ? 3 : cgCurrentConverterContext.DeepLevels + 1;
            ContentGraphConverterContext referencedConverterContext = _cgConverterContextFactory.CreateExpandableFieldConverterContext(cgCurrentConverterContext,
                                                                                                                                       linkedContent.ContentLink,
                                                                                                                                       selectedProperties,
                                                                                                                                       expandAll ? "*" : string.Empty,
                                                                                                                                       deepLevel,
                                                                                                                                       cgCurrentConverterContext.AllowSyncDraftContent);
            // If the factory keeps the requested depth, only current depths below 3 pass this
            // check, because they request exactly 3. Deeper chains stop here with null, which
            // bounds recursion through linked content.
            if (referencedConverterContext.DeepLevels > 3)
            {
                return expandedValue;
            }
            // Conversion is delegated with both the nested and the current context plus the
            // converter provider and filters, so the linked item goes through the same model
            // filters.
            expandedValue = ExpandedContentPropertyModel.ExpandProperty(linkedContent, referencedConverterContext, cgCurrentConverterContext, _contentConverterProvider, _contentApiModelFilters);
            return expandedValue;
        }


        /// <summary>
        /// Stays null until Expand produces a model, and Flatten copies it as is.
        /// </summary>
        public ContentApiModel ExpandedValue { get; set; }

        /// <inheritdoc />
        public override object Flatten()
        {
            // The expanded model is stored on the node's own ContentLink, so the node returned by
            // Flatten carries both the link fields and the converted content.
            if (Value?.ContentLink != null)
            {
                Value.ContentLink.Expanded = ExpandedValue;
            }
            return Value;
        }
    }
}
