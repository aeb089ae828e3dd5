using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;

namespace Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties
{
    /// <summary>
    /// Generate content api model property for RelativePath
    /// </summary>
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class RelativePathContentApiModelProperty : IContentApiModelProperty
    {
        /// <summary>
        /// Property's name
        /// </summary>
        public string Name => "RelativePath";

        /// <summary>
        /// Get property's value
        /// </summary>
        public object GetValue(ContentApiModel contentApiModel)
        {
            if (!string.IsNullOrEmpty(contentApiModel?.Url)
                && contentApiModel?.Properties != null)
            {
                return new EPiServer.Url(contentApiModel.Url).Path.TrimEnd('/');
            }

            return string.Empty;
        }
    }
}
