using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Models;
using Dalnonix.ContentGraph.Core.Api.Responses;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core
{
    /// <summary>
    /// Provides functions to index content into Content Graph.
    /// </summary>
    public interface IContentIndexer
    {
        /// <summary>
        /// Index the given content to Content Graph.
        /// </summary>
        /// <param name="content">An instance of the <see cref="IContent"/> to index.</param>
        /// <param name="throughEventHub">Whether the indexing operation should be sent through the Event Hub or reindex instantly.</param>
        /// <param name="syncVersionLanguage">Whether to sync all of the content versions (and their published and draft versions) of its own language.</param>
        Task<Response> IndexAsync(IContent content, bool throughEventHub = true, bool syncVersionLanguage = false);

        /// <summary>
        /// Index all contents to Content Graph
        /// </summary>
        /// <param name="throughEventHub">Whether the indexing operation should be sent through the Event Hub or reindex instantly.</param>
        Task<Response> IndexAsync(IEnumerable<IContent> contents, bool throughEventHub = true);

        /// <summary>
        /// Delete the given content from Content Graph.
        /// </summary>
        Task<Response> DeleteAsync(DeleteItemModel deleteItem);

        /// <summary>
        /// Delete all contents from Content Graph.
        /// </summary>
        Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems);
    }
}
