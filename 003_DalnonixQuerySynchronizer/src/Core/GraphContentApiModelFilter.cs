/*
 * Registers a singleton Content Delivery API model filter. For each ContentApiModel being
 * serialized, it passes the model to ContentApiModelPropertiesHandler.SetValues, which sets its
 * property values before output.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties;
using System;

namespace Dalnonix.Query.Synchronizer.Core
{
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Singleton)]
    public class GraphContentApiModelFilter : IContentApiModelFilter
    {
        private readonly ContentApiModelPropertiesHandler _contentApiModelPropertiesHandler;

        /// <summary>
        /// Used when the filter is built without a handler; the handler is then resolved from the
        /// service locator.
        /// </summary>
        public GraphContentApiModelFilter()
            : this(ServiceLocator.Current.GetInstance<ContentApiModelPropertiesHandler>())
        { }

        public GraphContentApiModelFilter(ContentApiModelPropertiesHandler contentApiModelPropertiesHandler)
        {
            _contentApiModelPropertiesHandler = contentApiModelPropertiesHandler;
        }

        /// <summary>
        /// Limits the filter to ContentApiModel instances.
        /// </summary>
        public Type HandledContentApiModel => typeof(ContentApiModel);

        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            _contentApiModelPropertiesHandler.SetValues(contentApiModel);
        }
    }
}
