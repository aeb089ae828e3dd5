using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;
using System.Collections.Generic;

namespace Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties
{
    /// <summary>
    /// Content api model properties's handler
    /// </summary>
    [ServiceConfiguration(typeof(ContentApiModelPropertiesHandler), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentApiModelPropertiesHandler
    {
        private readonly IEnumerable<IContentApiModelProperty> _contentApiModelProperties;

        /// <summary>
        /// Construct with all content api properties
        /// </summary>
        /// <param name="contentApiModelProperties"></param>
        public ContentApiModelPropertiesHandler(IEnumerable<IContentApiModelProperty> contentApiModelProperties)
        {
            _contentApiModelProperties = contentApiModelProperties;
        }

        /// <summary>
        /// Put the values of all content api model properties into the model's properties
        /// </summary>
        /// <param name="contentApiModel"></param>
        public void SetValues(ContentApiModel contentApiModel)
        {
            foreach (var contentApiModelProperty in _contentApiModelProperties)
            {
                contentApiModel.Properties[contentApiModelProperty.Name] = contentApiModelProperty.GetValue(contentApiModel);
            }
        }
    }
}
