/*
 * Declares expanding a content model reference into a full ContentApiModel, given the property
 * model, the converter context and the language to expand in.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using System.Globalization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public interface IContentModelReferenceExpander
    {
        ContentApiModel Expand(IPropertyModel propertyModel, ConverterContext converterContext, ContentModelReference contentModelReference, CultureInfo language);
    }
}
