using Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties;
using EPiServer.ContentApi.Core.Serialization.Models;
using System.Linq;
using System.Text.Json;
using System;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Logging;

namespace Dalnonix.Query.Synchronizer.Net5.Core.ContentApiModelProperties
{
    /// <summary>
    /// Registered as transient and exposed through IContentApiModelProperty, so the serializer adds
    /// a "__typename" field to each content model.
    /// </summary>
    [ServiceConfiguration(typeof(IContentApiModelProperty),Lifecycle = ServiceInstanceScope.Transient)]
    public class TypenameContentApiModelProperty : IContentApiModelProperty
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(TypenameContentApiModelProperty));

        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentLoader _contentLoader;
       
        /// <summary>
        /// The parameterless constructor resolves its dependencies through ServiceLocator.
        /// </summary>
        public TypenameContentApiModelProperty() : this(ServiceLocator.Current.GetInstance<IContentTypeRepository>(), ServiceLocator.Current.GetInstance<IContentLoader>())
        { }

        public TypenameContentApiModelProperty(IContentTypeRepository contentTypeRepository, IContentLoader contentLoader)
        {
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
        }

        public string Name => "__typename";

        /// <summary>
        /// Retrieves the original contentType name from the contentApiModel.
        /// </summary>
        /// <param name="contentApiModel">The contentApiModel from which to retrieve the name.</param>
        /// <returns>An object containing the original contentType name, or empty string if not found.</returns>
        public object GetValue(ContentApiModel contentApiModel)
        {
            // A model with no content link or no numeric ID gets an empty typename.
            if (contentApiModel?.ContentLink == null || !contentApiModel.ContentLink.Id.HasValue)
            {
                return string.Empty;
            }

            try
            {
                // Retrieve the content using the content ID and work ID from the content link of the contentApiModel
                IContent content = null;
                if (contentApiModel.ContentLink.Id.HasValue)
                {
                    // A missing WorkId becomes 0. The provider name is kept so that content from
                    // other providers is loaded from the correct source.
                    var contentReference = new ContentReference(contentApiModel.ContentLink.Id.Value, contentApiModel.ContentLink.WorkId.GetValueOrDefault(), contentApiModel.ContentLink.ProviderName);
                    content = _contentLoader.Get<IContent>(contentReference);
                }

                if (content != null)
                {
                    // Retrieve the content type name from the retrieved content's ContentTypeID property using _contentTypeRepository, and return the name property of the retrieved content type.
                    var contentType = _contentTypeRepository.List()
                                                             .SingleOrDefault(x => x.ID == content.ContentTypeID);

                    if (contentType != null)
                    {
                        return contentType.Name;
                    }
                }
            }
            catch (ContentNotFoundException ex)
            {
                var errorMessage = $"Content with guid : {contentApiModel.ContentLink.GuidValue.GetValueOrDefault()} was not found. Exception: {ex.Message}";
                _logger.Error(errorMessage);
            }

            // If the content or content type is not found, return an empty string.
            return string.Empty;
        }

    }
}
