/*
 * Two kinds of container a property can sit in: a plain object or a Content API model.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public enum PropertyContainerType
{
    POCO,
    ContentApiModel
}
