/*
 * Applies each injected IContentApiModelProperty to a ContentApiModel, storing each provider's
 * GetValue result in the model's Properties under that provider's Name.
 */
using System.Collections.Generic;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(ContentApiModelPropertiesHandler), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentApiModelPropertiesHandler
    {
        private readonly IEnumerable<IContentApiModelProperty> _contentApiModelProperties;

        public ContentApiModelPropertiesHandler(IEnumerable<IContentApiModelProperty> contentApiModelProperties)
        {
            _contentApiModelProperties = contentApiModelProperties;
        }

        public void SetValues(ContentApiModel contentApiModel)
        {
            foreach (var contentApiModelProperty in _contentApiModelProperties)
            {
                // The indexer assigns rather than adds, so it overwrites any existing key with the
                // same Name. If two providers share a Name, the later one in enumeration order
                // wins.
                contentApiModel.Properties[contentApiModelProperty.Name] = contentApiModelProperty.GetValue(contentApiModel);
            }
        }
    }
}
