/*
 * A named property whose value an implementation reads from a Content Delivery API
 * ContentApiModel.
 */
using EPiServer.ContentApi.Core.Serialization.Models;

namespace Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties
{
    public interface IContentApiModelProperty
    {
        string Name { get; }

        object GetValue(ContentApiModel contentApiModel);
    }
}
