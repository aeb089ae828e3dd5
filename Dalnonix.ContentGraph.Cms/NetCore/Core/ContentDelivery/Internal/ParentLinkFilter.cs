/*
 * During content graph conversion only, replaces a content model's ParentLink so that it points at
 * the parent in the content's own language. When the content has no language, or the parent cannot
 * be loaded in that language, the plain parent reference is used instead.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal
{
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class ParentLinkFilter : IContentApiModelFilter
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentModelReferenceConverter _contentReferenceConverter;

        /// <summary>
        /// Fallback constructor that pulls its dependencies from the global service locator.
        /// </summary>
        public ParentLinkFilter()
            : this(ServiceLocator.Current.GetInstance<IContentLoader>(), ServiceLocator.Current.GetInstance<IContentModelReferenceConverter>())
        {
        }

        public ParentLinkFilter(IContentLoader contentLoader, IContentModelReferenceConverter contentReferenceConverter)
        {
            _contentLoader = contentLoader;
            _contentReferenceConverter = contentReferenceConverter;
        }

        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            if (converterContext is not ContentGraphConverterContext)
            {
                return;
            }

            // Nothing changes when the model has no link id or when the content cannot be loaded.
            if (contentApiModel.ContentLink?.Id == null || !_contentLoader.TryGet(contentApiModel.ContentLink.ToContentReference(), out IContent content))
            {
                return;
            }

            // Loading the parent in the child's language gives a reference to that language
            // branch. Example: an "sv" page gets its parent's "sv" version if one exists.
            if (content is ILocale localizableContent
                    && _contentLoader.TryGet(content.ParentLink, localizableContent.Language, out IContent localizedParent))
            {
                contentApiModel.ParentLink = _contentReferenceConverter.GetContentModelReference(localizedParent);
            }
            else
            {
                // Otherwise the reference is built from the parent link alone, without loading the
                // parent content.
                contentApiModel.ParentLink = _contentReferenceConverter.GetContentModelReference(content.ParentLink);
            }
        }

        public Type HandledContentApiModel => typeof(ContentApiModel);
    }
}
