/*
 * Sends the serialized definitions of the content types to ContentGraph in one call and reports
 * failures as a Response rather than throwing. When sync is disabled, it returns an error response
 * with status 405 without contacting the client. An empty serializer result, or any exception from
 * the serializer or client, is logged locally and through the logging sender. It then becomes an
 * error response carrying the message but no status.
 */
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using System;
using System.Threading.Tasks;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Core
{
    [ServiceConfiguration(typeof(IContentTypeIndexer), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentTypeIndexer : IContentTypeIndexer
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeIndexer));
        private readonly IClient _client;
        private readonly IContentTypeSerializer _contentTypeSerializer;
        private readonly ILoggingSender _loggingSender;
        private readonly IOptions<QueryOptions> _queryOptions;
        
        public ContentTypeIndexer(IClient client, ILoggingSender loggingSender,
            IContentTypeSerializer contentTypeSerializer, IOptions<QueryOptions> queryOptions)
        {
            _client = client;
            _contentTypeSerializer = contentTypeSerializer;
            _loggingSender = loggingSender;
            _queryOptions = queryOptions;
        }

        public async Task<Response> IndexAsync()
        {
            _logger.Information("Indexing content type");
            try
            {
                if (_queryOptions.Value.SynchronizationEnabled == false)
                {
                    // This path is not sent through the logging sender and never reaches the catch
                    // block.
                    return await Task.FromResult(new Response
                    {
                        Result = Result.Error,
                        Error = new ResponseError
                        {
                            Message = "Synchronization is disabled", Status = 405
                        }
                    });
                }
                var contentTypesFullJson = _contentTypeSerializer.CreateJsonForContentTypes();
                // Null or empty JSON counts as a failure. Throwing here routes it through the same
                // catch that logs and wraps client errors.
                if (string.IsNullOrEmpty(contentTypesFullJson))
                {
                    throw new Exception("Do not have any content type");
                }

                // The whole content-type JSON goes out in a single request, and the client's
                // Response is returned unchanged.
                return await _client.SendContentTypeAsync(contentTypesFullJson);
            }
            catch (Exception ex)
            {
                var logMessage = "Indexing content type. Exception: " + ex.Message;
                _logger.Error(logMessage);
                _loggingSender.Send(LoggingType.ContentType, logMessage, ex.StackTrace);
                return new Response
                {
                    Result = Result.Error,
                    Error = new ResponseError
                    {
                        Message = logMessage
                    }
                };
            }
        }
    }
}
