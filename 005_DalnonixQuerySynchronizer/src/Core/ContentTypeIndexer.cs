/*
 * Sends the serialized content type definitions to the remote client. IndexAsync checks the
 * synchronization switch, builds the JSON body with ContentTypeSerializer, and forwards it through
 * IClient.SendContentTypeAsync, returning that Response. Errors are not thrown to the caller; they
 * are logged, reported through LoggingSender and turned into a failure Response.
 */
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Dalnonix.Query.Synchronizer.Configuration;

namespace Dalnonix.Query.Synchronizer.Core
{

    [ServiceConfiguration(typeof(IContentTypeIndexer), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentTypeIndexer : IContentTypeIndexer
    {
        private readonly IClient _client;
        private readonly ContentTypeSerializer _contentTypeSerializer;
        private readonly LoggingSender _loggingSender;
        private readonly IOptions<QueryOptions> _queryOptions;
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeIndexer));

        public ContentTypeIndexer(IClient client, LoggingSender loggingSender,
            ContentTypeSerializer contentTypeSerializer, IOptions<QueryOptions> queryOptions)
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
                // When synchronization is off, neither the serializer nor the client is called;
                // the caller gets a failure with status 405 and an explanatory message.
                if (!_queryOptions.Value.SynchronizationEnabled)
                {
                    return await Task.FromResult(new Response
                    {
                        Result = Result.Failure,
                        Error = new ResponseError
                        {
                            Message = "Synchronization is disabled",
                            Status = 405
                        }
                    });
                }
                var body = _contentTypeSerializer.CreateJsonForContentTypes();
                return await _client.SendContentTypeAsync(body);
            }
            catch (Exception e)
            {
                // Catches failures from building the body and from the awaited send alike.
                var message = "Indexing content type. Exception: " + e.Message;

                _logger.Error(message);

                _loggingSender.Send(LoggingType.ContentTypeSync, message ?? "",
                    e.StackTrace);

                // Unlike the disabled case, this failure carries no Error, so callers can tell the
                // two apart by whether Error is null.
                return new Response
                {
                    Result = Result.Failure,
                };
            }
        }
    }
}
