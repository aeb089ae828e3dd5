/*
 * Contract for a named value that an implementation reads from a ContentApiModel.
 */
using EPiServer.ContentApi.Core.Serialization.Models;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    public interface IContentApiModelProperty
    {
        string Name { get; }

        object GetValue(ContentApiModel contentApiModel);
    }
}
