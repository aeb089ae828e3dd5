/*
 * Adds a "__typename" field to each Content Delivery API model, holding the name of the item's
 * content type. It loads the content from the model's link, then finds the content type with the
 * matching ID. When the link is missing, the content is not found or no type matches, it returns
 * an empty string; other exceptions propagate.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties;
using System.Linq;

namespace Dalnonix.Query.Synchronizer.Net5.Core.ContentApiModelProperties
{
    /// <summary>
    /// Registered as a singleton, so one instance and its repositories serve every request.
    /// </summary>
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class TypenameContentApiModelProperty : IContentApiModelProperty
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(TypenameContentApiModelProperty));
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentLoader _contentLoader;

        public TypenameContentApiModelProperty() 
            :
            this(ServiceLocator.Current.GetInstance<IContentTypeRepository>(),
            ServiceLocator.Current.GetInstance<IContentLoader>())
        {
        }

        public TypenameContentApiModelProperty(IContentTypeRepository contentTypeRepository, IContentLoader contentLoader)
        {
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
        }

        /// <summary>
        /// The JSON key under which the value appears in each model.
        /// </summary>
        public string Name => "__typename";

        public object GetValue(ContentApiModel contentApiModel)
        {
            // Without a numeric id there is nothing to load, so the field becomes an empty string.
            if (contentApiModel == null || contentApiModel.ContentLink == null || !contentApiModel.ContentLink.Id.HasValue)
            {
                return string.Empty;
            }

            try
            {
                EPiServer.Core.IContent content = null;
                if (contentApiModel.ContentLink.Id.HasValue)
                {
                    // WorkId defaults to 0 when absent, which requests no specific version, and
                    // the provider name is carried over so content from another provider resolves.
                    var contentReference = new EPiServer.Core.ContentReference(contentApiModel.ContentLink.Id.Value, contentApiModel.ContentLink.WorkId.GetValueOrDefault(), contentApiModel.ContentLink.ProviderName);
                    content = _contentLoader.Get<EPiServer.Core.IContent>(contentReference);
                }

                if (content != null)
                {
                    // Lists every content type on each call and scans for the ID; SingleOrDefault
                    // throws if two types share an ID, and this catch block does not handle that
                    // exception.
                    var contentType = _contentTypeRepository.List().SingleOrDefault(x => x.ID == content.ContentTypeID);
                    if (contentType != null) 
                        return contentType.Name;
                }
            }
            catch (EPiServer.Core.ContentNotFoundException contentNotFoundEx)
            {
                // The log shows Guid.Empty when the link carries no GUID.
                string debugError = string.Format("Content with guid : {0} was not found. Exception: {1}", contentApiModel.ContentLink.GuidValue.GetValueOrDefault(), contentNotFoundEx.Message);
                _logger.Error(debugError);
            }

            return string.Empty;
        }
    }
}
