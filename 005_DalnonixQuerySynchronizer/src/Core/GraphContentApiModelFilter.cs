/*
 * Hooks into Content API serialization as a transient IContentApiModelFilter. For each
 * ContentApiModel it handles, it passes the model to ContentApiModelPropertiesHandler.SetValues.
 * The parameterless constructor resolves that handler from the service locator. The second
 * constructor lets a caller supply the handler directly.
 */
using System;
using Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;

namespace Dalnonix.Query.Synchronizer.Core
{
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class GraphContentApiModelFilter : IContentApiModelFilter
    {
        private readonly ContentApiModelPropertiesHandler _contentApiModelPropertiesHandler;

        public GraphContentApiModelFilter() : this(ServiceLocator.Current.GetInstance<ContentApiModelPropertiesHandler>())
        {
        }

        public GraphContentApiModelFilter(ContentApiModelPropertiesHandler contentApiModelPropertiesHandler)
        {
            _contentApiModelPropertiesHandler = contentApiModelPropertiesHandler;
        }

        public Type HandledContentApiModel
        {
            get
            {
                return typeof(ContentApiModel);
            }
        }

        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            _contentApiModelPropertiesHandler.SetValues(contentApiModel);
        }
    }
}
