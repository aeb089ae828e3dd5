using Dalnonix.ContentGraph.Core.Api.Responses;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core
{
    /// <summary>
    /// Provides functions to index a content type into Content Graph.
    /// </summary>
    public interface IContentTypeIndexer
    {
        /// <summary>
        /// Index all available content type to Content Graph.
        /// </summary>
        Task<Response> IndexAsync();
    }
}
