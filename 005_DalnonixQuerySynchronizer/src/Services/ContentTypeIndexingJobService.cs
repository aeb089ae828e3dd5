/*
 * Runs content type indexing synchronously: Start blocks until the injected content type indexer
 * completes its asynchronous pass. IndexTarget groups the content links, cultures and site that
 * the content indexing service combines into batches for each site pass.
 */
using EPiServer.Core;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Synchronizer.Core;
using System.Collections.Generic;

namespace Dalnonix.Query.Synchronizer.Services
{
    /// <summary>
    /// Service for indexing content type's data
    /// </summary>
    [ServiceConfiguration(typeof(IContentTypeIndexingJobService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentTypeIndexingJobService : IContentTypeIndexingJobService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ContentTypeIndexingJobService));

        private IContentTypeIndexer _contentTypeIndexer;


        /// <summary>
        /// Constructor injection for IContentTypeIndexer.
        /// </summary>
        public ContentTypeIndexingJobService(IContentTypeIndexer contentTypeIndexer)
        {
            _contentTypeIndexer = contentTypeIndexer;
        }

        public void Start()
        {
            // GetAwaiter().GetResult() rethrows an indexer failure directly to the caller of
            // Start, without wrapping it in an AggregateException.
            _contentTypeIndexer.IndexAsync()
                .GetAwaiter()
                .GetResult();
        }
    }

    public class IndexTarget
    {
        public IEnumerable<ContentReference> ContentLinks { get; set; }
        public IEnumerable<System.Globalization.CultureInfo> Languages { get; set; }
        public SiteDefinition SiteDefinition { get; set; }
    }
}
