/*
 * Internal queue contract for event-driven sync. Callers enqueue content indexing and deletes,
 * content type indexing, and site definition indexing or deletion. Every method returns void, so
 * callers get no result or task to await.
 */
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal;

internal interface IEventIndexer
{
    void QueueContentIndexing(ContentReference contentReference, bool throughEventHub);

    void QueueContentIndexing(IEnumerable<ContentReference> contentReferences, bool throughEventHub);

    void QueueContentDeleting(DeleteItemModel contentDeleteItemModel);

    void QueueContentDeleting(IEnumerable<DeleteItemModel> contentDeleteItemModels);

    void QueueContentTypesIndexing();

    void QueueSiteDefinitionsIndexing();

    void QueueSiteDefinitionDeleting(DeleteItemModel siteDefinitionDeleteItemModel);
}
