/*
 * Runs content type indexing for callers that cannot await: Start blocks on the injected indexer's
 * IndexAsync and returns its response. Registration is as a singleton, so one indexer serves every
 * call.
 */
using Dalnonix.ContentGraph.Cms.Core;
using EPiServer.ServiceLocation;
using EPiServer.Logging.Compatibility;
using Dalnonix.ContentGraph.Core.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Services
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

        public Response Start()
        {
            // GetResult rethrows a failed task's exception directly instead of wrapping it in an
            // AggregateException.
            return _contentTypeIndexer.IndexAsync().GetAwaiter().GetResult();
        }

    }
}
