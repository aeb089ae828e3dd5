/*
 * Adds registered computed properties to each item serialized in a ContentGraphConverterContext,
 * and does so without checking IsHandlingContentType. The constructor splits the registered
 * properties once into typed ones, which carry content types, and untyped ones. Untyped values are
 * written for each item first, then typed ones only where a content type name matches. A typed
 * property sharing a name with an untyped one therefore overwrites its value.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class GraphContentApiModelFilter : IContentApiModelFilter
    {
        private readonly ITypedContentApiModelProperty[] _typedProps;
        private readonly IContentApiModelProperty[] _untypedProps;

        public GraphContentApiModelFilter()
            : this(ServiceLocator.Current.GetInstance<IEnumerable<IContentApiModelProperty>>())
        {
        }

        public GraphContentApiModelFilter(IEnumerable<IContentApiModelProperty> contentApiModelProperties)
        {
            // The injected sequence is enumerated twice, once for each split.
            _typedProps = contentApiModelProperties.OfType<ITypedContentApiModelProperty>().ToArray();
            _untypedProps = contentApiModelProperties.Where(prop => prop is not ITypedContentApiModelProperty).ToArray();
        }

        public Type HandledContentApiModel => typeof(ContentApiModel);

        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            if (!(converterContext is ContentGraphConverterContext))
            {
                return;
            }

            SetValueForContentApiModelProps(contentApiModel);
        }

        private void SetValueForContentApiModelProps(ContentApiModel contentApiModel)
        {
            foreach (var contentApiModelProperty in _untypedProps)
            {
                contentApiModel.Properties[contentApiModelProperty.Name] = CreatePropValue(contentApiModel, contentApiModelProperty);
            }

            foreach (var contentApiModelProperty in _typedProps.Where(prop => PropertyHasMatchedTypeWithContentApiModel(contentApiModel, prop)))
            {
                contentApiModel.Properties[contentApiModelProperty.Name] = CreatePropValue(contentApiModel, contentApiModelProperty);
            }
        }

        /// <summary>
        /// Each value is computed from the model as built so far, which includes values set earlier
        /// in this loop.
        /// </summary>
        private static object CreatePropValue(ContentApiModel contentApiModel, IContentApiModelProperty prop) => prop.GetValue(contentApiModel);

        private static bool PropertyHasMatchedTypeWithContentApiModel(ContentApiModel contentApiModel, ITypedContentApiModelProperty typedContentApiModelProperty)
        {
            var propertyContentTypeNames = typedContentApiModelProperty.ContentTypes.Select(x => x.Name);
            // Matches when any of the model's content type names equals the Name of one of the
            // property's content types, using case-sensitive string comparison. For example, model
            // types ["Page", "ArticlePage"] match a property that lists a type named
            // "ArticlePage".
            return contentApiModel.ContentType.Any(contentType => propertyContentTypeNames.Contains(contentType));
        }
    }
}
