/*
 * Creates converter contexts for serialisation. One method builds the context for a content item
 * under a root content. The other builds the context for an expanded referenced field from a
 * parent context, passing the current and allowed expansion depths and the fields to select and
 * expand.
 */
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// isFlatten defaults to true only for the top-level context. Both methods require the version
    /// sync mode to be passed.
    /// </summary>
    public interface IContentGraphConverterContextFactory
    {
        ContentGraphConverterContext CreateConverterContext(ContentApiOptions contentApiOptions, IContent rootContent, IContent content, ContentVersionSyncMode contentVersionSyncMode, bool isFlatten = true);
        ContentGraphConverterContext CreateExpandableFieldConverterContext(IPropertyModel propertyModel, ContentGraphConverterContext parentContext, ContentReference contentLink, string fieldsToSelect, string fieldsToExpand, int currentDeepLevels, int allowedDeepLevels, ContentVersionSyncMode contentVersionSyncMode);
    }
}
