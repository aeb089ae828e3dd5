/*
 * Contract for indexing and deleting content, singly or in batches; deletions take DeleteItemModel
 * descriptions rather than IContent, and every call returns a Response task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EPiServer.Core;

using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Synchronizer.Models;

namespace Dalnonix.Query.Synchronizer.Core
{
    public interface IContentIndexer
    {
        Task<Response> IndexAsync(IContent content);

        Task<Response> IndexAsync(IEnumerable<IContent> contents);

        Task<Response> DeleteAsync(DeleteItemModel deleteItem);

        Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems);
    }
}
