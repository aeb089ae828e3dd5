/*
 * Adds a "RelativePath" value holding the path part of the model's URL with trailing slashes
 * removed, so a root path becomes an empty string; an empty URL or a missing property bag also
 * yields an empty string.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;

namespace Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class RelativePathContentApiModelProperty : IContentApiModelProperty
    {
        public string Name
        {
            get { return "RelativePath"; }
        }

        public object GetValue(ContentApiModel contentApiModel)
        {
            if (!string.IsNullOrEmpty(contentApiModel?.Url) &&
                contentApiModel?.Properties != null)
            {
                var url = new Url(contentApiModel.Url);
                return url.Path.TrimEnd('/');
            }

            return string.Empty;
        }
    }
}
