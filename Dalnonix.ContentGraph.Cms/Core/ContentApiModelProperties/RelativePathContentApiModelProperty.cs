/*
 * Exposes "RelativePath", the path part of the model's Url with trailing slashes removed. It
 * returns an empty string when the Url is empty or the model has no Properties.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class RelativePathContentApiModelProperty : IContentApiModelProperty
    {
        public string Name => "RelativePath";

        public object GetValue(ContentApiModel contentApiModel)
        {
            // example: an absolute URL ending in /en/index-2/ becomes /en/index-2
            if (!string.IsNullOrEmpty(contentApiModel?.Url))
            {
                if (contentApiModel?.Properties != null)
                {
                    // A site root URL has the path "/", which TrimEnd reduces to an empty string,
                    // the same value as the fallback below.
                    return new EPiServer.Url(contentApiModel.Url).Path.TrimEnd('/');
                }
            }

            return string.Empty;
        }
    }
}
