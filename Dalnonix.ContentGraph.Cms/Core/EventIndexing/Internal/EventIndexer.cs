/*
 * Turns indexing and deletion requests into operation records and queues them on one of two
 * channels. Content indexing goes to the direct channel or the event-hub channel, as the caller
 * chooses. Deletions, content types and site definitions always go to the event-hub channel.
 * Options come from the current synchronization context, which is read once per call.
 */
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Channel;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using System.Security.Principal;

namespace Dalnonix.ContentGraph.Cms.Core.EventIndexing.Internal
{
    internal sealed class EventIndexer : IEventIndexer
    {
        private readonly DirectEventIndexingChannel _directChannel;
        private readonly EventHubEventIndexingChannel _eventHubChannel;
        private readonly IGraphSynchronizationContextAccessor _contextAccessor;

        public EventIndexer(DirectEventIndexingChannel directChannel, EventHubEventIndexingChannel eventHubChannel,
            IGraphSynchronizationContextAccessor contextAccessor)
        {
            _directChannel = directChannel;
            _eventHubChannel = eventHubChannel;
            _contextAccessor = contextAccessor;
        }

        public void QueueContentIndexing(ContentReference contentReference, bool throughEventHub)
        {
            var context = _contextAccessor.Context;
            // Without a context, the hash check is kept and no principal is attached. The caller's
            // principal travels only on the direct channel; event-hub operations carry none.
            var contentIndexingOperation = new ContentIndexingOperation(contentReference)
            {
                SkipHashCheck = context?.SkipHashCheck ?? false,
                Principal = throughEventHub ? null : context?.Principal,
            };

            if (throughEventHub)
            {
                _eventHubChannel.Writer.TryWrite(contentIndexingOperation);
                return;
            }

            _directChannel.Writer.TryWrite(contentIndexingOperation);
        }

        public void QueueContentIndexing(IEnumerable<ContentReference> contentReferences, bool throughEventHub)
        {
            // The context is read once, so every operation in the batch shares the same hash-check
            // flag and principal.
            var context = _contextAccessor.Context;
            var skipHashCheck = context?.SkipHashCheck ?? false;
            var principal = throughEventHub ? null : context?.Principal;
            // Select is deferred, so the operations are built as the channel writer enumerates
            // them.
            var items = contentReferences.Select(contentReference => new ContentIndexingOperation(contentReference)
            {
                SkipHashCheck = skipHashCheck,
                Principal = principal,
            });

            if (throughEventHub)
            {
                _eventHubChannel.Writer.TryWriteRange(items);
                return;
            }

            _directChannel.Writer.TryWriteRange(items);
        }

        public void QueueContentDeleting(DeleteItemModel contentDeleteItemModel)
        {
            // Deletions are queued on the event-hub channel only, with no hash-check or principal
            // options set.
            _eventHubChannel.Writer.TryWrite(new ContentDeletingOperation(contentDeleteItemModel));
        }

        public void QueueContentDeleting(IEnumerable<DeleteItemModel> contentDeleteItemModels)
        {
            _eventHubChannel.Writer.TryWriteRange(contentDeleteItemModels.Select(x => new ContentDeletingOperation(x)));
        }

        public void QueueContentTypesIndexing()
        {
            // Content-type and site-definition indexing queue a shared Instance rather than a new
            // record each time.
            _eventHubChannel.Writer.TryWrite(ContentTypesIndexingOperation.Instance);
        }

        public void QueueSiteDefinitionsIndexing()
        {
            _eventHubChannel.Writer.TryWrite(SiteDefinitionsIndexingOperation.Instance);
        }

        public void QueueSiteDefinitionDeleting(DeleteItemModel siteDefinitionDeleteItemModel)
        {
            _eventHubChannel.Writer.TryWrite(new SiteDefinitionDeletingOperation(siteDefinitionDeleteItemModel));
        }
    }
}
