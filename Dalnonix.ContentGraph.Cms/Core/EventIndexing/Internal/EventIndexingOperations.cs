/*
 * Declares the queued indexing operations as sealed records derived from EventIndexingOperation:
 * content upserts and deletes, site definition upserts and deletes, and content type list
 * refreshes. The content and delete operations also implement IEventBatchableOperation. The two
 * list refreshes take no arguments and each exposes one shared instance.
 */
using EPiServer.Core;

using Dalnonix.ContentGraph.Cms.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal
{
	// The event of content index operation. Inserts or updates a content object type indicated by contentReference on every site.
	internal sealed record ContentIndexingOperation(ContentReference ContentReference)
		: EventIndexingOperation, IEventBatchableOperation;

	// The event of content delete operation. Deletes a content object type indicated by contentDeleteModel on every site.
	internal sealed record ContentDeletingOperation(DeleteItemModel ContentDeleteItemModel)
		: EventIndexingOperation, IEventBatchableOperation;

	// The event of SiteDefinitions index operation. Inserts or updates a site definition list on every site. 
	internal sealed record SiteDefinitionsIndexingOperation() : EventIndexingOperation
	{
		/// <summary>
		/// A record with no members compares equal to every other instance of its type, so this
		/// shared Instance can stand for every such event without a new allocation.
		/// </summary>
		internal static SiteDefinitionsIndexingOperation Instance { get; } = new();
	}
	// The event of SiteDefinitions delete operation. Deletes a site definition indicated by deleteModel on every site.
	internal sealed record SiteDefinitionDeletingOperation(DeleteItemModel SiteDefinitionDeleteItemModel)
		: EventIndexingOperation, IEventBatchableOperation;

	// The event of ContentTypes index operation. Inserts or updates a content type list on every site. 
	internal sealed record ContentTypesIndexingOperation() : EventIndexingOperation
	{
		/// <summary>
		/// The same applies here: one shared, argument-free instance stands for every content type
		/// refresh.
		/// </summary>
		internal static ContentTypesIndexingOperation Instance { get; } = new();
	}
}
