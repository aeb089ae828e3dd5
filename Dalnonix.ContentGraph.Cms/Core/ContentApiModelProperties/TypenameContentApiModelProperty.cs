/*
 * Produces the "__typename" value for a serialized content item, which is the name of its content
 * type. The content is loaded through the content loader, and its ContentTypeID is matched against
 * the full list from the content type repository. A missing id, missing content or unmatched type
 * gives an empty string. A ContentNotFoundException is logged and also ends in an empty string
 * rather than propagating.
 */
using System.Linq;
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
 
namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty))]
    public class TypenameContentApiModelProperty: IContentApiModelProperty
    {
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentLoader _contentLoader;

        public TypenameContentApiModelProperty() : this(ServiceLocator.Current.GetInstance<IContentTypeRepository>(), 
            ServiceLocator.Current.GetInstance<IContentLoader>())
        {
        }

        public TypenameContentApiModelProperty(IContentTypeRepository contentTypeRepository, IContentLoader contentLoader)
        {
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
        }

        public string Name => "__typename";

        public object GetValue(ContentApiModel contentApiModel)
        {

            // Returning early here lets the code below read Id.Value without a null check; a
            // missing id maps to an empty type name.
            if (contentApiModel?.ContentLink?.Id == null)
                return string.Empty;

            // Find content type by using Content instead of ContentModel property to avoid extra query. The contentModel.ContentType property may throw ContentNotFoundException 
            try
            {
                IContent content = null;
                if (contentApiModel.ContentLink.Id.HasValue)
                {
                    // The reference keeps the link's work id and provider name, so a specific
                    // version or provider-backed item is loaded. A missing work id becomes 0.
                    var contentReference = new ContentReference(contentApiModel.ContentLink.Id.Value, (int)(contentApiModel.ContentLink?.WorkId ?? 0), contentApiModel.ContentLink?.ProviderName);
                    content = _contentLoader.Get<IContent>(contentReference);
                }
                if (content != null)
                {
                    // The whole content type list is fetched on each call and searched for the
                    // loaded item's type ID. If no type matches, execution falls through to the
                    // empty-string return.
                    var type = _contentTypeRepository.List().SingleOrDefault(x => x.ID == content.ContentTypeID);
                    if (type != null)
                    {
                        return type.Name;
                    }
                }

            }
            catch (ContentNotFoundException e)
            {
                // The log message identifies the item by its GUID, or by Guid.Empty when the link
                // carries none.
                var errMsg = $"Content with guid : {contentApiModel.ContentLink.GuidValue.GetValueOrDefault()} was not found. Exception: {e.Message}";
                _logger.Error(errMsg);
            }
            return string.Empty;
        }

        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(TypenameContentApiModelProperty));
    }
}
