/*
 * Indexes content types in one parameterless call, returning a Response task.
 */
using System.Threading.Tasks;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.Query.Synchronizer.Core
{
    public interface IContentTypeIndexer
    {
        Task<Response> IndexAsync();
    }
}
