using Dalnonix.Query.Base.Api.Responses;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Indexes EPiServer content types.
    /// </summary>
    public interface IContentTypeIndexer
    {
        /// <summary>
        /// Indexes all content types by using the schema mutation.
        /// </summary>
        Task<Response> IndexAsync(CancellationToken cancellationToken = default);
    }
}
