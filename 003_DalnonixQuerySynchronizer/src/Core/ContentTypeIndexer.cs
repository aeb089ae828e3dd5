/*
 * Pushes the site's content type definitions to the index service. IndexAsync gets JSON from
 * ContentTypeSerializer and sends it with IClient.SendContentTypeAsync, returning the service's
 * response. The class is registered as a singleton, so one instance and its injected dependencies
 * serve every call. Exceptions from serializing or sending are logged locally and remotely, then
 * turned into a Failed response.
 */
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Threading.Tasks;

namespace Dalnonix.Query.Synchronizer.Core
{
    [ServiceConfiguration(typeof(IContentTypeIndexer), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentTypeIndexer : IContentTypeIndexer
    {

        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeIndexer));
        private readonly IClient _client;
        private readonly ContentTypeSerializer _contentTypeSerializer;
        private readonly LoggingSender _loggingSender;

        public ContentTypeIndexer(IClient client, LoggingSender loggingSender, ContentTypeSerializer contentTypeSerializer)
        {
            _client = client;
            _contentTypeSerializer = contentTypeSerializer;
            _loggingSender = loggingSender;
        }

        public async Task<Response> IndexAsync()
        {
            _logger.Information("Indexing content type");

            try
            {
                var jsonContent = _contentTypeSerializer.CreateJsonForContentTypes();

                return await _client.SendContentTypeAsync(jsonContent);
            }
            catch (Exception exception)
            {
                string exceptionMessage = $"Indexing content type. Exception: {exception.Message}";
                _logger.Error(exceptionMessage);
                // Send the log call to the correct dalnonix.
                _loggingSender.Send(LoggingType.INDEXTYPE, exceptionMessage ?? "", exception.StackTrace, LoggingLevel.CRITICAL);
                // Unlike ContentSerializer, this path does not rethrow, so callers must check
                // Result to detect failure.
                return new Response
                {
                    Result = Result.Failed,
                };
            }
        }
    }
}
