/*
 * Declares the contract for pushing content into the GraphQL service and removing it again, by
 * single reference or in batches. Deletes are addressed either by DeleteItemModel or by
 * DeleteByPathModel. Indexing and delete methods return the service Response; the multi-reference
 * IndexAsync returns a sequence of Responses. Both IndexAsync overloads default throughEventHub to
 * true, and the single-item deletes take no cancellation token. The obsolete BufferedIndexAsync
 * overloads return a plain Task with no Response.
 */
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.Query.Base.Api.Responses;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core;

/// <summary>
/// Indexes content into ContentGraph
/// </summary>
public interface IContentIndexer
{
    /// <summary>
    /// The scope is read-only through this interface; it declares no way to change it.
    /// </summary>
    public ContentIndexingScope IndexingScope { get; }

    /// <summary>
    /// Indexes the specified content by content reference.
    /// </summary>
    /// <param name="contentReference">The content reference.</param>
    Task<Response> IndexAsync(ContentReference contentReference, bool throughEventHub = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Indexes the specified contents by a collection of content references.
    /// </summary>
    /// <param name="contentReferences">The collection of content reference.</param>
    Task<IEnumerable<Response>> IndexAsync(IEnumerable<ContentReference> contentReferences, bool throughEventHub = true, CancellationToken cancellationToken = default);

    ///<summary>
    /// Deletes the content as specified in the deleting item model.
    ///</summary>
    /// <param name="deleteItem">The model.</param>
    Task<Response> DeleteAsync(DeleteItemModel deleteItem);

    /// <summary>
    /// Deletes the contents as specified in the collection of deleting item model.
    /// </summary>
    /// <param name="deleteItems">The collection of deleting item model.</param>
    Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the contents as specified in the collection of deleting Path item model.
    /// </summary>
    /// <param name="deleteItems">The collection of deleting path item model.</param>
    Task<Response> DeleteAsync(IEnumerable<DeleteByPathModel> deleteItems, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the content as specified in the deleting item model.
    /// </summary>
    /// <param name="deleteItem">The model.</param>
    Task<Response> DeleteAsync(DeleteByPathModel deleteItem);

    /// <summary>
    /// Indexes the specified content by content reference.
    /// </summary>
    /// <param name="contentReference">The content reference.</param>
    [System.Obsolete("BufferedIndexAsync is deprecated and will be removed in future versions. Please use IndexAsync instead.")]
    Task BufferedIndexAsync(ContentReference contentReference, CancellationToken cancellationToken = default);

    /// <summary>
    /// Indexes the specified contents by a collection of content references.
    /// </summary>
    /// <param name="contentReferences">The collection of content reference.</param>
    [System.Obsolete("BufferedIndexAsync is deprecated and will be removed in future versions. Please use IndexAsync instead.")]
    Task BufferedIndexAsync(IEnumerable<ContentReference> contentReferences, CancellationToken cancellationToken = default);
}
