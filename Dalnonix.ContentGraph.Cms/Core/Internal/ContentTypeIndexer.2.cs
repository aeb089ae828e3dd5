/*
 * Pushes the serialized content type schema to the remote client and reports the outcome as a
 * Response instead of throwing. When synchronization is disabled it returns a failed response with
 * status 405 without serializing anything; otherwise it builds the JSON with the content type
 * serializer and sends it. Cancellation propagates to the caller. Any other exception is logged,
 * forwarded as a Meta log entry and turned into a failed response carrying the message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.ServiceLocation;
using EPiServer.Logging;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Responses;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfiguration(typeof(IContentTypeIndexer), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentTypeIndexer : IContentTypeIndexer
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeIndexer));

        private readonly IClient _client;
        private readonly IContentTypeSerializer _contentTypeSerializer;
        private readonly ILoggingSender _loggingSender;
        private readonly IOptions<QueryOptions> _queryOptions;

        public ContentTypeIndexer(
            IClient client,
            ILoggingSender loggingSender,
            IContentTypeSerializer contentTypeSerializer,
            IOptions<QueryOptions> queryOptions)
        {
            _client = client;
            _contentTypeSerializer = contentTypeSerializer;
            _loggingSender = loggingSender;
            _queryOptions = queryOptions;
        }

        public async Task<Response> IndexAsync(CancellationToken cancellationToken = default)
        {
            _logger.Information("Start indexing content type.");
            try
            {
                if (!_queryOptions.Value.SynchronizationEnabled)
                {
                    return await Task.FromResult(new Response
                    {
                        Result = Result.Failed,
                        Error = new ResponseError
                        {
                            Message = "Content type synchronization is disabled.",
                            Status = 405
                        }
                    });
                }
                var body = await _contentTypeSerializer.CreateJsonForContentTypesAsync(cancellationToken);
                // An empty body throws so that the catch below logs it and returns a failed
                // response; it never reaches the caller as an exception.
                if (string.IsNullOrEmpty(body))
                {
                    throw new ArgumentException("Do not have any content type.");
                }
                return await _client.SendContentTypeAsync(body, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Rethrown before the general handler so that cancellation is not reported as a
                // failed response.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Error during content type synchronization: ", ex);
                var msgText = $"Indexing content type. Exception: {ex.Message}";
                _loggingSender.Send(LoggingType.Meta, msgText ?? "", ex.StackTrace);
                // Unlike the disabled case, this failure carries no status code.
                return new Response
                {
                    Result = Result.Failed,
                    Error = new ResponseError
                    {
                        Message = msgText
                    }
                };
            }
        }
    }
}
