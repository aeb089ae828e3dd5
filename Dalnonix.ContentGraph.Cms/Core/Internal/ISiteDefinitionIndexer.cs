/*
 * Declares an asynchronous indexing call that returns a stream response wrapped in a value
 * response and can be cancelled.
 */
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

public interface ISiteDefinitionIndexer
{
    Task<ValueResponse<StreamResponse>> IndexAsync(CancellationToken cancellationToken = default);
}
