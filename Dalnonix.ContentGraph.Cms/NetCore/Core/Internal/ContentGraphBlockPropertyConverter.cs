/*
 * Maps a block property to a block property model whose properties are the block's own
 * properties, each converted by the converter that the resolver picks for it and expanded in the
 * context's language when it can be.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class ContentGraphBlockPropertyConverter : IPropertyConverter
    {
        private readonly ServiceAccessor<IPropertyConverterResolver> _propertyConverterResolver;

        public ContentGraphBlockPropertyConverter(ServiceAccessor<IPropertyConverterResolver> propertyConverterResolver)
        {
            _propertyConverterResolver = propertyConverterResolver;
        }

        public IPropertyModel Convert(PropertyData propertyData, ConverterContext contentMappingContext)
        {
            if (propertyData is not PropertyBlock propertyBlock)
            {
                return null;
            }

            var model = new BlockPropertyModel(propertyBlock, contentMappingContext);
            foreach (var property in propertyBlock.Block?.Property ?? new PropertyDataCollection())
            {
                var propertyModel = _propertyConverterResolver().Resolve(property)?.Convert(property, contentMappingContext);
                if (propertyModel is IExpandableProperty expandable)
                {
                    expandable.Expand(contentMappingContext.Language);
                }

                model.Properties[property.Name] = propertyModel;
            }

            return model;
        }
    }
}
