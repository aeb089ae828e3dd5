/*
 * Runs the content type indexer synchronously, blocking until its asynchronous IndexAsync
 * finishes, so completion and any exception reach the caller before Start returns.
 */
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Synchronizer.Core;

namespace Dalnonix.Query.Synchronizer.Services
{
    [ServiceConfiguration(typeof(IContentTypeIndexingJobService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentTypeIndexingJobService : IContentTypeIndexingJobService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ContentTypeIndexingJobService));

        private IContentTypeIndexer _contentTypeIndexer;

        public ContentTypeIndexingJobService(IContentTypeIndexer contentTypeIndexer)
        {
            _contentTypeIndexer = contentTypeIndexer;
        }

        public void Start()
        {
            _contentTypeIndexer.IndexAsync().GetAwaiter().GetResult();
        }
    }
}
