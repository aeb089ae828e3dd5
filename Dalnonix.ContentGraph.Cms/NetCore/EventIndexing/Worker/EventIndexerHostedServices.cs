/*
 * The two hosted services that drain the event indexing channels: the event hub channel, whose
 * content goes through the event hub path, and the direct channel. Each operation is passed to
 * the indexer it names: content and its deletes to the content indexer (content in batches),
 * site definitions to the site definition indexer and the content type list to the content type
 * indexer.
 */
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Channel;

namespace Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Worker;

/// <summary>
/// Both hosted services share this logic. They differ only in the channel they read and the
/// throughEventHub flag they pass.
/// </summary>
internal abstract class EventIndexerHostedService : BaseIndexerHostedService<EventIndexingOperation>
{
    private readonly IContentIndexer _contentIndexer;
    private readonly ISiteDefinitionIndexer _siteDefinitionIndexer;
    private readonly IContentTypeIndexer _contentTypeIndexer;
    /// <summary>
    /// It is kept alongside the copy given to the base class so that MaxBatchSize is read from
    /// Value each time a batch is formed.
    /// </summary>
    private readonly IOptions<EventIndexingOptions> _eventIndexingOptions;
    /// <summary>
    /// True only for the event hub service. It reaches only IContentIndexer.IndexAsync, so both
    /// services treat deletes, site definitions and content types the same way.
    /// </summary>
    private readonly bool _throughEventHub;

    /// <summary>
    /// The channel, context factory, options and logger go to the base class, while the three
    /// indexers stay here for dispatch.
    /// </summary>
    protected EventIndexerHostedService(
        EventIndexingChannel<EventIndexingOperation> channel,
        bool throughEventHub,
        IContentIndexer contentIndexer,
        ISiteDefinitionIndexer siteDefinitionIndexer,
        IContentTypeIndexer contentTypeIndexer,
        IBackgroundContextFactory backgroundContextFactory,
        IOptions<EventIndexingOptions> eventIndexingOptions,
        ILogger<IHostedService> logger)
        : base(channel, backgroundContextFactory, eventIndexingOptions, logger)
    {
        _throughEventHub = throughEventHub;
        _contentIndexer = contentIndexer;
        _siteDefinitionIndexer = siteDefinitionIndexer;
        _contentTypeIndexer = contentTypeIndexer;
        _eventIndexingOptions = eventIndexingOptions;
    }

    /// <summary>
    /// Only content indexing, content deleting and site definition deleting are batched, each with
    /// operations of its own type, up to MaxBatchSize. Site definition and content type indexing
    /// take the default arm and form a batch of one. Their indexers receive only the cancellation
    /// token, so a larger batch would still lead to a single IndexAsync call.
    /// </summary>
    protected override List<EventIndexingOperation> BatchOperations(EventIndexingOperation initialOperation) => initialOperation switch
    {
        ContentIndexingOperation => BatchOperations<ContentIndexingOperation>(initialOperation, _eventIndexingOptions.Value.MaxBatchSize),
        ContentDeletingOperation => BatchOperations<ContentDeletingOperation>(initialOperation, _eventIndexingOptions.Value.MaxBatchSize),
        SiteDefinitionDeletingOperation => BatchOperations<SiteDefinitionDeletingOperation>(initialOperation, _eventIndexingOptions.Value.MaxBatchSize),
        _ => new List<EventIndexingOperation> { initialOperation }
    };

    /// <summary>
    /// A lone operation is handled as a batch of one, so both paths share the same switch. For
    /// example, a single ContentIndexingOperation gives IndexAsync a list holding its one
    /// ContentReference.
    /// </summary>
    protected override Task ProcessOperationAsync(EventIndexingOperation operation, CancellationToken cancellationToken) =>
        ProcessBatchOperationsAsync(operation, new List<EventIndexingOperation> { operation }, cancellationToken);

    protected override async Task ProcessBatchOperationsAsync(EventIndexingOperation operation, List<EventIndexingOperation> batch, CancellationToken cancellationToken)
    {
        // The case is chosen by the initial operation alone, and OfType then picks the batch
        // members of that same type. An operation that matches no case does nothing.
        switch (operation)
        {
            case ContentIndexingOperation:
                // All ContentReferences of the batch go to the indexer in one call, and
                // _throughEventHub selects the event hub path.
                await _contentIndexer.IndexAsync(batch.OfType<ContentIndexingOperation>().Select(o => o.ContentReference).ToList(), _throughEventHub, cancellationToken);
                break;
            case ContentDeletingOperation:
                // Content deletes and the site definition deletes below both go to the content
                // indexer's DeleteAsync, each with the delete models gathered from its batch.
                await _contentIndexer.DeleteAsync(batch.OfType<ContentDeletingOperation>().Select(o => o.ContentDeleteItemModel).ToList(), cancellationToken);
                break;
            case SiteDefinitionDeletingOperation:
                await _contentIndexer.DeleteAsync(batch.OfType<SiteDefinitionDeletingOperation>().Select(o => o.SiteDefinitionDeleteItemModel).ToList(), cancellationToken);
                break;
            case SiteDefinitionsIndexingOperation:
                // The operation contributes nothing but its type, because the indexer receives
                // only the cancellation token.
                await _siteDefinitionIndexer.IndexAsync(cancellationToken);
                break;
            case ContentTypesIndexingOperation:
                await _contentTypeIndexer.IndexAsync(cancellationToken);
                break;
        }
    }
}

/// <summary>
/// This service reads the event hub channel and passes true, so content it indexes goes through the
/// event hub path.
/// </summary>
internal sealed class EventHubEventIndexerHostedService(
    EventHubEventIndexingChannel channel,
    IContentIndexer contentIndexer,
    ISiteDefinitionIndexer siteDefinitionIndexer,
    IContentTypeIndexer contentTypeIndexer,
    IBackgroundContextFactory backgroundContextFactory,
    IOptions<EventIndexingOptions> eventIndexingOptions,
    ILogger<IHostedService> logger)
    : EventIndexerHostedService(channel, true, contentIndexer, siteDefinitionIndexer, contentTypeIndexer, backgroundContextFactory, eventIndexingOptions, logger);

/// <summary>
/// This service reads the direct channel and passes false, so content is indexed without the event
/// hub path.
/// </summary>
internal sealed class DirectEventIndexerHostedService(
    DirectEventIndexingChannel channel,
    IContentIndexer contentIndexer,
    ISiteDefinitionIndexer siteDefinitionIndexer,
    IContentTypeIndexer contentTypeIndexer,
    IBackgroundContextFactory backgroundContextFactory,
    IOptions<EventIndexingOptions> eventIndexingOptions,
    ILogger<IHostedService> logger)
    : EventIndexerHostedService(channel, false, contentIndexer, siteDefinitionIndexer, contentTypeIndexer, backgroundContextFactory, eventIndexingOptions, logger);
