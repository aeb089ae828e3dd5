/*
 * Sends the serialized set of content types to the remote service in one request. IndexAsync asks
 * ContentTypeSerializer for the JSON, posts it through IClient and hands back the client's
 * Response. Unlike ContentSerializer, it catches any exception, logs it, reports it through
 * LoggingSender and turns it into a Failed Response carrying the message, so callers check Result
 * instead of catching.
 */
using System;
using System.Threading.Tasks;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Core;
using Dalnonix.ContentGraph.Core.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Core
{
    /// <summary>
    /// Registered as a singleton, so one instance and its injected services are shared by all
    /// callers.
    /// </summary>
    [ServiceConfiguration(typeof(IContentTypeIndexer), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentTypeIndexer : IContentTypeIndexer
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeIndexer));

        private readonly IClient _client;
        private readonly ContentTypeSerializer _contentTypeSerializer;
        private readonly LoggingSender _loggingSender;

        public ContentTypeIndexer(
            IClient client, 
            LoggingSender loggingSender,
            ContentTypeSerializer contentTypeSerializer
            )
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
                var json = _contentTypeSerializer.CreateJsonForContentTypes();

                var response = await _client.SendContentTypeAsync(json);

                return response;
            }
            catch (Exception ex)
            {
                var errorMessage = "Indexing content type. Exception: " + ex.Message;
                _logger.Error(errorMessage);
                _loggingSender.Send(LoggingType.ContentTypeIndexing, errorMessage ?? "", ex.StackTrace, LoggingLevel.Minimum);
                // The failure is returned, not thrown, and its message repeats the logged text.
                return new Response
                {
                    Result = Result.Failed,
                    Error = new ResponseError
                    {
                        Message = errorMessage
                    }
                };
            }
        }
    }
}
