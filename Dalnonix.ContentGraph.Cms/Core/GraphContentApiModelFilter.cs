/*
 * Runs for every ContentApiModel the content API serializes and hands it to
 * ContentApiModelPropertiesHandler.SetValues, ignoring the converter context. The handler comes
 * either from the service locator or from the caller.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties;
using System;

namespace Dalnonix.ContentGraph.Cms.Core
{
    /// <summary>
    /// Transient registration gives each resolution of IContentApiModelFilter its own instance and
    /// handler reference.
    /// </summary>
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class GraphContentApiModelFilter : IContentApiModelFilter
    {
        private readonly ContentApiModelPropertiesHandler _contentApiModelPropertiesHandler;

        /// <summary>
        /// Resolves the handler from the service locator and chains to the injecting constructor.
        /// </summary>
        public GraphContentApiModelFilter() : this(ServiceLocator.Current.GetInstance<ContentApiModelPropertiesHandler>())
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="contentApiModelPropertiesHandler"></param>
        public GraphContentApiModelFilter(ContentApiModelPropertiesHandler contentApiModelPropertiesHandler)
        {
            _contentApiModelPropertiesHandler = contentApiModelPropertiesHandler;
        }

        /// <inheritdoc/>
        public Type HandledContentApiModel => typeof(ContentApiModel);

        /// <inheritdoc/>
        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            // The model is changed in place, so callers see the handler's values on the same
            // instance they passed in.
            _contentApiModelPropertiesHandler.SetValues(contentApiModel);
        }
    }
}
