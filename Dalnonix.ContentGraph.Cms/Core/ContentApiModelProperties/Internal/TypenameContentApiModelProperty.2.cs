/*
 * Finds the content type name of the item behind a ContentApiModel and returns it as the
 * "__typename" property value. GetValue first rebuilds a ContentReference from the model's link.
 * It then loads the content through IContentLoader and resolves its content type by ID through
 * IContentTypeRepository. A missing ID, content that can't be loaded, or an unknown type each
 * gives an empty string. Only the content-not-found case is logged.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Transient)]
    public class TypenameContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentLoader _contentLoader;

        public TypenameContentApiModelProperty() : this(ServiceLocator.Current.GetInstance<IContentTypeRepository>(),
            ServiceLocator.Current.GetInstance<IContentLoader>())
        {
        }

        public TypenameContentApiModelProperty(IContentTypeRepository contentTypeRepository,
            IContentLoader contentLoader)
        {
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
        }

        public string Name => "__typename";

        public object GetValue(ContentApiModel contentApiModel)
        {
            // A null or zero Id leaves nothing to load, so this returns an empty string before any
            // reference is built or any repository is touched.
            if (contentApiModel?.ContentLink?.Id == null || contentApiModel?.ContentLink?.Id == 0)
            {
                return string.Empty;
            }

            // A missing WorkId becomes 0, and the provider name passes through unchanged, so the
            // reference addresses the same item the model points to.
            var contentLink = new ContentReference(contentApiModel.ContentLink.Id.Value,
                contentApiModel.ContentLink.WorkId ?? 0,
                contentApiModel.ContentLink.ProviderName);

            if(_contentLoader.TryGet(contentLink, out IContent content))
            {
                var type = _contentTypeRepository.Load(content.ContentTypeID);
                if (type != null)
                {
                    return type.Name;
                }
                
            }
            else
            {
                // The log message identifies the item by GUID; a model without one logs
                // Guid.Empty.
                var errorMsg = $"Content with guid : {contentApiModel.ContentLink.GuidValue.GetValueOrDefault()} was not found.";
                _logger.Error(errorMsg);
            }
        
            return string.Empty;
        }

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TypenameContentApiModelProperty));
    }
}
