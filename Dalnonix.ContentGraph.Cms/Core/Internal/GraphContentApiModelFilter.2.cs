/*
 * Adds computed properties to a ContentApiModel during serialization, but only when the converter
 * context is a ContentGraphConverterContext. For every registered IContentApiModelProperty, it
 * stores the GetValue result in the model's Properties under that property's Name. An existing
 * entry with the same key is overwritten. Typed properties run only for models whose content type
 * names include one listed in their ContentTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class GraphContentApiModelFilter : IContentApiModelFilter
    {
        private readonly IEnumerable<IContentApiModelProperty> _contentApiModelProperties;

        public GraphContentApiModelFilter() : this(ServiceLocator.Current
            .GetInstance<IEnumerable<IContentApiModelProperty>>())
        {
        }

        public GraphContentApiModelFilter(IEnumerable<IContentApiModelProperty> contentApiModelProperties)
        {
            _contentApiModelProperties = contentApiModelProperties;
        }

        public Type HandledContentApiModel => typeof(ContentApiModel);

        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            if (converterContext is not ContentGraphConverterContext) return;

            foreach (var contentApiModelProperty in _contentApiModelProperties)
            {
                if (contentApiModelProperty is ITypedContentApiModelProperty typed)
                {
                    var foundType = false;

                    // For example, a model with ContentType ["Page", "ArticlePage"] matches a
                    // typed property whose ContentTypes include a type named "ArticlePage".
                    // Matching is by exact string, and the scan keeps going after the first hit.
                    foreach (var type in contentApiModel.ContentType)
                    {
                        if (typed.ContentTypes.Select(x => x.Name).Contains(type))
                        {
                            foundType = true;
                        }
                    }

                    if (!foundType) continue;
                }

                // When two registered properties share a Name, the one enumerated later wins.
                contentApiModel.Properties[contentApiModelProperty.Name] = contentApiModelProperty.GetValue(contentApiModel);
            }
        }
    }
}
