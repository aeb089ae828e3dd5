/*
 * Sends content types, languages, documents, batched stream operations, purges, hash lookups,
 * journal and indexing-job reads, media extraction, client logs and GraphQL queries to a remote
 * service over HTTP. Each public method builds one HttpRequestMessage with a relative path, gets a
 * fresh named HttpClient from IHttpClientFactory and sends it. It then maps the status and body
 * into a Response or ValueResponse instead of throwing on non-success statuses. When an
 * indexing-job synchronization context is active, AddJobIdHeaders stamps the job id on many of
 * these requests. Content-type sends are serialized through one per-instance semaphore. The
 * logging path swallows every exception, and the GraphQL path swallows HttpRequestException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Models.Internal;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Base.Connection;
using Dalnonix.Query.Base.Internal;
using Dalnonix.Query.Base.Internal.Helpers;
using Dalnonix.Query.Base.Serializer;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Security.Cryptography;
using JsonContent = System.Net.Http.Json.JsonContent;

namespace Dalnonix.ContentGraph.Cms.NetCore.Client
{
    /// <summary>
    /// Implements both client interfaces with one object, so the semaphore guarding content-type
    /// sends is shared by every caller that holds this same instance, but not across separate
    /// instances.
    /// </summary>
    internal sealed class ClientInternal : IClient, IClientInternal
    {
        /// <summary>
        /// Endpoint paths are relative, so they only resolve against the BaseAddress of the named
        /// HttpClient; HttpClient rejects a relative request URI when no BaseAddress is set.
        /// </summary>
        private const string ContentDataEndpoint = "api/content/v2/data";
        private const string ContentSourceEndpoint = "api/content/v3/sources";
        private const string ContentTypeV3Endpoint = "api/content/v3/types";
        /// <summary>
        /// Unversioned path used for posting content types, while language updates go to the v3
        /// types path below.
        /// </summary>
        private const string ContentTypeEndpoint = "contenttype";

        /// <summary>
        /// Read from response headers by SendDocAsync and StreamAsync and copied into the returned
        /// response; an absent header yields an empty string.
        /// </summary>
        internal const string ResponseCorrelationId = "X-Correlation-ID";
        internal const string ClientName = "Dalnonix.Graph.Core.GraphClient.Client";
        /// <summary>
        /// Header set to "true" by the content-type, close-index and language-update calls when the
        /// caller asks to target the new deployment slot.
        /// </summary>
        internal const string UseNewSlotHeader = "cg-deploy-new";

        /// <summary>
        /// Upper bound on how long a content-type send waits for the semaphore before it gives up
        /// with an error response.
        /// </summary>
        private static readonly TimeSpan MaxWaitTime = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Built once per process from the assembly version of IClient, so the value changes only
        /// when that assembly's version changes.
        /// </summary>
        internal static readonly string UserAgent =
            $"EPiServer-Find-NET-API/{typeof(IClient).Assembly.GetName().Version}";

        private readonly IHttpClientFactory _clientFactory;
        private readonly IGraphSynchronizationContextAccessor _graphSynchronizationContextAccessor;
        private readonly ISerializer _serializer;

        public ClientInternal(IHttpClientFactory clientFactory, IGraphSynchronizationContextAccessor graphSynchronizationContextAccessor, ISerializer serializer)
        {
            _clientFactory = clientFactory;
            _graphSynchronizationContextAccessor = graphSynchronizationContextAccessor;
            _serializer = serializer;
        }

        /// <summary>
        /// Maps a client kind to a named HttpClient registration; any value not listed falls back
        /// to the default name, the same as ClientType.Default.
        /// </summary>
        private HttpClient CreateHttpClient(ClientType clientType = ClientType.Default)
        {

            switch (clientType)
            {
                case ClientType.Default:
                    return _clientFactory.CreateClient("Dalnonix.Graph.Core.GraphClient.Client");
                case ClientType.ExtendedTimeout:
                    return _clientFactory.CreateClient("Dalnonix.Graph.Core.GraphClient.Client.Extended");
                case ClientType.MediaExtraction:
                    return _clientFactory.CreateClient("Dalnonix.Graph.Core.GraphClient.Client.MediaExtraction");
                default:
                    return _clientFactory.CreateClient("Dalnonix.Graph.Core.GraphClient.Client");
            }
        }

        /// <summary>
        /// Parses the string as an absolute URI and returns its canonical AbsoluteUri form; a
        /// relative or malformed string makes the Uri constructor throw, and that failure is
        /// rethrown as ArgumentException with the same message and the original as inner exception.
        /// </summary>
        internal static string SafeUrl(string url)
        {
            url.ValidateNotNullArgument(nameof(url));
            try
            {
                var uriObject = new Uri(url);
                return uriObject.AbsoluteUri;
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Adds the og-job-id header only while a GraphIndexingJobSynchronizationContext is
        /// available from the accessor; with no context the request goes out unchanged. The purge,
        /// source-check, close-index, language-update, extract and query calls don't invoke it.
        /// </summary>
        private void AddJobIdHeaders(HttpRequestMessage request)
        {
            var context = _graphSynchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>();
            if (context == null)
            {
                return;
            }

            // HttpRequestHeaders.Add appends, so calling this twice on one request would send the
            // header with two values.
            request.Headers.Add("og-job-id", context.IndexingJobId);
        }

        /// <summary>
        /// Deletes the data of one source via the v2 data endpoint; the result comes from
        /// ToGraphResult, and an Error is attached only when the call failed and the body is
        /// non-empty, so a failure with an empty body has Error left null.
        /// </summary>
        public async Task<Response> PurgeContentDataAsync(string source = "default", CancellationToken cancellationToken = default)
        {
            // The source id is placed in the query string exactly as given, with no escaping.
            var req = new HttpRequestMessage(HttpMethod.Delete, $"{ContentDataEndpoint}?id={source}");
            using (var client = CreateHttpClient())
            {
                var result = await client.SendAsync(req, cancellationToken);
                var response = new Response
                {
                    Result = result.ToGraphResult()
                };

                if (!result.IsSuccessStatusCode)
                {
                    var responseString =
                        await result.Content.ReadAsStringAsync(cancellationToken);
                    if (!string.IsNullOrEmpty(responseString))
                    {
                        response.Error = new ResponseError
                        {
                            Message = $"Error when purge content data: {responseString}"
                        };
                    }
                }

                return response;
            }
        }

        /// <summary>
        /// Treats only a 404 as "source missing"; any other status, including server errors,
        /// returns true.
        /// </summary>
        public async Task<bool> CheckExistingSourceAsync(string source = "default", CancellationToken cancellationToken = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, $"{ContentSourceEndpoint}?id={source}");
            using (var client = CreateHttpClient())
            {
                var result = await client.SendAsync(req, cancellationToken);
                return result.StatusCode != System.Net.HttpStatusCode.NotFound;
            }
        }

        /// <summary>
        /// Resets a source through the v3 sources endpoint with mode=reset on the extended-timeout
        /// client. Success returns OK; otherwise the result is Error with the status code, and the
        /// body text is added as message only when it is non-empty.
        /// </summary>
        public async Task<Response> PurgeContentTypeAndDataAsync(string source = "default", CancellationToken cancellationToken = default)
        {
            var req = new HttpRequestMessage(HttpMethod.Delete, $"{ContentSourceEndpoint}?id={source}&mode=reset");
            using (var client = CreateHttpClient(ClientType.ExtendedTimeout))
            {
                var result = await client.SendAsync(req, cancellationToken);
                if (result.IsSuccessStatusCode)
                {
                    return new Response
                    {
                        Result = Result.OK,
                    };
                }

                var errorResponse = new Response
                {
                    Result = Result.Error,
                    Error = new ResponseError { Status = (int)result.StatusCode }
                };
                var responseString =
                    await result.Content.ReadAsStringAsync(cancellationToken);
                if (!string.IsNullOrEmpty(responseString))
                {
                    errorResponse.Error.Message = $"Error when purge content types: {responseString}";
                }

                return errorResponse;

            }
        }

        /// <summary>
        /// Posts content types to the current deployment; shares SendContentTypesAsync and its
        /// semaphore with the new-deployment variant below.
        /// </summary>
        public async Task<Response> SendContentTypeAsync(string contentTypes, CancellationToken cancellationToken = default)
        {
            return await SendContentTypesAsync(contentTypes, false, cancellationToken);
        }

        /// <summary>
        /// Same as SendContentTypeAsync but adds the new-slot header, so both calls still queue
        /// behind the same semaphore.
        /// </summary>
        public async Task<Response> SendContentTypeToNewDeploymentAsync(string contentTypes, CancellationToken cancellationToken = default)
        {
            return await SendContentTypesAsync(contentTypes, true, cancellationToken);
        }

        /// <summary>
        /// Waits for the instance semaphore, posts the JSON string to the content-type endpoint on
        /// the extended-timeout client, and maps the response. Only one send per instance is in
        /// flight at a time.
        /// </summary>
        private async Task<Response> SendContentTypesAsync(string contentTypes, bool indexToNewDeployment, CancellationToken cancellationToken = default)
        {
            contentTypes.ValidateNotNullOrEmptyArgument(nameof(contentTypes));

            // A timed-out wait returns an error response without sending and without entering the
            // try, so Release is never called for a slot that was not acquired. If the token is
            // cancelled during the wait, WaitAsync throws instead of returning false.
            if (!await Lock.WaitAsync(MaxWaitTime, cancellationToken))
            {
                return new Response()
                {
                    Result = Result.Error,
                    Error = new ResponseError
                    {
                        Message = "Failed to update content types due to existing pending request"
                    }
                };
            }

            // Everything after a successful acquire sits in try/finally so the semaphore is
            // released even when sending or reading throws; skipping the release would make every
            // later content-type send time out after two minutes.
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, ContentTypeEndpoint)
                {
                    Content = new Dalnonix.Query.Base.Internal.JsonContent(contentTypes)
                };

                // The new-slot header is set before AddJobIdHeaders, so a job-bound request
                // carries both headers.
                if (indexToNewDeployment)
                {
                    request.Headers.Add(UseNewSlotHeader, "true");
                }
                AddJobIdHeaders(request);

                using (var client = CreateHttpClient(ClientType.ExtendedTimeout))
                {
                    var response = await client.SendAsync(request, cancellationToken);
                    var result = new Response
                    {
                        Result = response.ToGraphResult()
                    };
                    if (!response.IsSuccessStatusCode)
                    {
                        var responseString =
                            await response.Content.ReadAsStringAsync(cancellationToken);
                        if (!string.IsNullOrEmpty(responseString))
                        {
                            result.Error = new ResponseError
                            {
                                Message = $"Error when sending content types: {responseString}"
                            };
                        }
                    }

                    return result;
                }
            }
            finally
            {
                Lock.Release();
            }
        }

        /// <summary>
        /// Asks the service for stored hashes of the given document ids with a short timeout,
        /// converting every exception into an Error response so a slow or failing hash check never
        /// throws to the caller.
        /// </summary>
        public async Task<ValueResponse<HashResponseModel>>
            GetHashByDocumentIdAsync(IEnumerable<string> documentIds,
                CancellationToken cancellationToken = default)
        {

            // A null or empty sequence returns Aborted with a warning and sends nothing. The
            // sequence is enumerated here and again when serialized, so a lazily computed sequence
            // is evaluated twice.
            if (documentIds == null || !documentIds.Any())
            {
                return new ValueResponse<HashResponseModel>
                {
                    Result = Result.Aborted,
                    WarningMessage = "No document IDs were provided."
                };
            }

            // Serialized as a JSON object with a single ids array, for example ["a","b"] becomes
            // {"ids":["a","b"]}.
            var requestBody = new
            {
                ids = documentIds
            };

            var request = new HttpRequestMessage(HttpMethod.Post, ManagementEndpoint)
            {
                Content = JsonContent.Create(requestBody)
            };

            AddJobIdHeaders(request);

            using (var client = CreateHttpClient(ClientType.Default))
            {
                // Setting Timeout is allowed here because this HttpClient is fresh and has sent
                // nothing yet; HttpClient throws if Timeout changes after a request has started.
                // Two seconds applies to this call only.
                client.Timeout = HashCheckTimeout;

                // The catch below covers the timeout, transport failures, caller cancellation and
                // JSON errors alike; all become Result.Error with the exception message and no
                // status.
                try
                {
                    using var responseMessage = await client.SendAsync(request, cancellationToken);

                    // Only 2xx bodies are deserialized, using the hash-specific options with
                    // ContentHashesConverter; other statuses return the body text and status code
                    // as the error.
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        return new ValueResponse<HashResponseModel>
                        {
                            Result = responseMessage.ToGraphResult(),
                            Value = await responseMessage.Content.ReadFromJsonAsync<HashResponseModel>(ContentHashJsonSerializerOptions, cancellationToken)
                        };
                    }

                    return new ValueResponse<HashResponseModel>
                    {
                        Result = responseMessage.ToGraphResult(),
                        Error = new ResponseError
                        {
                            Status = (int)responseMessage.StatusCode,
                            Message = await responseMessage.Content.ReadAsStringAsync(cancellationToken)
                        }
                    };
                }
                catch (Exception ex)
                {
                    return new ValueResponse<HashResponseModel>
                    {
                        Result = Result.Error,
                        Error = new ResponseError { Message = ex.Message }
                    };
                }
            }
        }

        /// <summary>
        /// Static options shared by every hash read; they combine camelCase property names with the
        /// custom hashes converter.
        /// </summary>
        private static readonly JsonSerializerOptions ContentHashJsonSerializerOptions = new()
        {
            Converters = { new ContentHashesConverter() },
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Wraps the JSON text as UTF-8 application/json content and then in CompressedContent with
        /// the "br" compression type.
        /// </summary>
        private static CompressedContent CompressDocument(string docContent)
        {
            var logContent = new StringContent(docContent, Encoding.UTF8, "application/json");
            var brotli = new CompressedContent(logContent, CompressionType);
            return brotli;
        }

        private const string DocServiceEndpoint = "_doc";

        /// <summary>
        /// Posts one document's JSON to _doc/{Id} and returns the correlation id and mapped result;
        /// Error is filled with status and body whenever the result is not OK.
        /// </summary>
        public async Task<Response> SendDocAsync(SendDocOptions options, CancellationToken cancellationToken = default)
        {
            options.DocContent.ValidateNotNullOrEmptyArgument("options.DocContent");

            // The version fragment is appended last and unescaped, while hashVersion goes first
            // and is escaped. For Id 42, LanguageRouting en, HashVersion "1 2" and Version 3 the
            // path is _doc/42?language_routing=en&hashVersion=1%202&version=3. A null or empty
            // Version, or a null HashVersion, drops its fragment.
            var str1 = string.IsNullOrEmpty(options.Version) ? null : "&version=" + options.Version;
            var str2 = options.HashVersion != null ? $"&hashVersion={Uri.EscapeDataString(options.HashVersion)}" : null;
            var requested_uri = $"{DocServiceEndpoint}/{options.Id}?language_routing={options.LanguageRouting}{str2}{str1}";
            var request = new HttpRequestMessage(HttpMethod.Post, requested_uri)
            {
                Content = new StringContent(options.DocContent, Encoding.UTF8, "application/json")
            };

            AddJobIdHeaders(request);

            using (var client = CreateHttpClient(ClientType.Default))
            {
                var responseMessage = await client.SendAsync(request, cancellationToken);
                var correlationId = responseMessage.Headers.Contains(ResponseCorrelationId)
                    ? responseMessage.Headers.GetValues(ResponseCorrelationId)
                        .FirstOrDefault()
                    : "";

                var responseString = await responseMessage.Content.ReadAsStringAsync(cancellationToken);

                var result = responseMessage.ToGraphResult();
                return new ValueResponse<string>
                {
                    CorrelationId = correlationId,
                    Result = result,
                    Error = result == Result.OK
                        ? null
                        : new ResponseError
                        {
                            Status = (int)responseMessage.StatusCode,
                            Message = responseString
                        }
                };
            }
        }

        private const string ManagementEndpoint = "_mget";
        /// <summary>
        /// Two-second limit applied only to the hash lookup, overriding whatever timeout the
        /// default named client has.
        /// </summary>
        private static readonly TimeSpan HashCheckTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Compression type passed to CompressedContent by CompressDocument.
        /// </summary>
        private const string CompressionType = "br";
        private const string JournalServiceEndpoint = "journal";
        private const string AccountEndpoint = "account";
        private const string LoggingEndpoint = "clientlog";
        private const string JournalStreamEndpoint = "journal/stream";
        private static readonly string ExtractServiceEndpoint = "extract";
        /// <summary>
        /// Capacity 1 with initial count 1 makes this a mutual-exclusion lock; it is an instance
        /// field, so separate ClientInternal instances do not block one another.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private SemaphoreSlim Lock => _lock;
        private const string GraphQLEndpoint = "content/v2";
        private const string StreamingServiceEndpoint = "_stream";
        private const string SentTimeHeader = "SentTime";
        /// <summary>
        /// Z is not a .NET custom date specifier and is copied literally; since the value formatted
        /// with it is DateTime.UtcNow, the output is UTC time to the second followed by Z.
        /// Invariant culture keeps the Gregorian calendar and ASCII digits.
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ssZ";

        /// <summary>
        /// Posts the raw stream as application/octet-stream to the extract endpoint on the
        /// media-extraction client; only a 200 response is deserialized into Extract, and every
        /// other status, including other 2xx codes, becomes an Error with the body and status.
        /// </summary>
        public async Task<ValueResponse<Extract>> ExtractAsync(Stream stream, TimeSpan? cache = null, CancellationToken cancellationToken = default)
        {
            stream.ValidateNotNullArgument(nameof(stream));

            // The cache lifetime is sent in seconds with an s suffix and invariant formatting, so
            // 90 seconds gives =90s and 1.5 seconds gives =1.5s rather than 1,5s. With no cache
            // value, the key is sent alone with no value.
            var requestedUrl = cache.HasValue
                ? $"{ExtractServiceEndpoint}?{CacheConstants.CacheParamKey}={cache.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture)}s"
                : $"{ExtractServiceEndpoint}?{CacheConstants.CacheParamKey}";

            var request = new StreamContent(stream);
            request.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

            using (var client = CreateHttpClient(ClientType.MediaExtraction))
            {
                var responseMessage = await client.PostAsync(requestedUrl, request, cancellationToken);

                var result = new ValueResponse<Extract>
                {
                    Result = responseMessage.StatusCode.Equals(System.Net.HttpStatusCode.OK) ? Result.OK : Result.Error
                };

                if (result.Result == Result.OK)
                {
                    result.Value = await _serializer.DeserializeAsync<Extract>(await responseMessage.Content.ReadAsStreamAsync(cancellationToken), cancellationToken);
                }
                else
                {
                    result.Error = new ResponseError
                    {
                        Message = await responseMessage.Content.ReadAsStringAsync(cancellationToken),
                        Status = (int)responseMessage.StatusCode
                    };
                }

                return result;
            }
        }

        /// <summary>
        /// Reads a journal stream as raw text; Value always holds the body, even when the call
        /// failed.
        /// </summary>
        public async Task<ValueResponse<string>> GetJournalDataAsync(string journalId, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{JournalServiceEndpoint}/stream/{journalId}");
            AddJobIdHeaders(request);

            using (var client = CreateHttpClient())
            {
                var responseMessage = await client.SendAsync(request, cancellationToken);

                var responseString = await responseMessage.Content.ReadAsStringAsync(cancellationToken);

                // Error is filled only when ToGraphResult reports Error; any other result leaves
                // Error null while Value still carries the body text.
                var result = new ValueResponse<string>
                {
                    Result = responseMessage.ToGraphResult(),
                    Value = responseString,
                    Error = responseMessage.ToGraphResult() != Result.Error
                        ? null
                        : new ResponseError
                        {
                            Status = (int)responseMessage.StatusCode,
                            Message = responseString
                        }
                };
                return result;
            }
        }

        /// <summary>
        /// Like GetJournalDataAsync, but deserializes the body into IndexingJournalModel with the
        /// shared custom options and returns early with status and body text when the result is
        /// Error.
        /// </summary>
        public async Task<ValueResponse<IndexingJournalModel>> GetJournalDataModelAsync(string journalId,
            CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{JournalServiceEndpoint}/stream/{journalId}");
            AddJobIdHeaders(request);

            using (var client = CreateHttpClient())
            using (var responseMessage = await client.SendAsync(request, cancellationToken))
            {
                var result = responseMessage.ToGraphResult();

                if (result == Result.Error)
                {
                    return new ValueResponse<IndexingJournalModel>
                    {
                        Result = Result.Error,
                        Error = new ResponseError
                        {
                            Status = (int)responseMessage.StatusCode,
                            Message =
                                await responseMessage.Content.ReadAsStringAsync(cancellationToken)
                        }
                    };
                }

                // A JSON body of null deserializes to a null model, which is returned as Value
                // with the non-error result and no JournalId set.
                var journalModel = await responseMessage.Content.ReadFromJsonAsync<IndexingJournalModel>(
                    CustomSerializer.JsonSerializerOptions, cancellationToken);

                //journal id is not part of the response body, we copy it to the model here
                if (journalModel != null) journalModel.JournalId = journalId;

                return new ValueResponse<IndexingJournalModel>
                {
                    Result = result,
                    Value = journalModel
                };
            }
        }

        /// <summary>
        /// Posts an indexing job result as JSON and returns the raw response body as Value whatever
        /// the status.
        /// </summary>
        public async Task<ValueResponse<string>> PushIndexingJobResult(IndexingJobResultModel indexingJobResult, CancellationToken cancellationToken = default)
        {
            var content = JsonContent.Create(indexingJobResult, options: CustomSerializer.JsonSerializerOptions);
            var request = new HttpRequestMessage(HttpMethod.Post, $"{JournalServiceEndpoint}/indexing")
            {
                Content = content
            };
            AddJobIdHeaders(request);

            using (var client = CreateHttpClient())
            {
                var responseMessage = await client.SendAsync(request, cancellationToken);

                var responseString = await responseMessage.Content.ReadAsStringAsync(cancellationToken);

                // Any status below 399 counts as OK, so 204 and 302 are OK while 404 and 500 are
                // errors.
                var result = (int)responseMessage.StatusCode < 399 ? Result.OK : Result.Error;
                var apiResponse = new ValueResponse<string>
                {
                    Result = result,
                    Value = responseString,
                    Error = result == Result.OK
                        ? null
                        : new ResponseError
                        {
                            Status = (int)responseMessage.StatusCode,
                            Message = responseString
                        }
                };
                return apiResponse;
            }
        }

        /// <summary>
        /// Fetches a stored indexing job result by id; the body is deserialized only when the
        /// result is not Error, and on Error the body is read as text for the message.
        /// </summary>
        public async Task<ValueResponse<IndexingJobResultModel>> GetIndexingJobResult(Id indexingJobId, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{JournalServiceEndpoint}/indexing/{indexingJobId}");
            AddJobIdHeaders(request);

            using (var client = CreateHttpClient())
            {
                var responseMessage = await client.SendAsync(request, cancellationToken);

                var result = responseMessage.ToGraphResult();
                var responseObject = result == Result.Error
                    ? null
                    : await _serializer.DeserializeAsync<IndexingJobResultModel>(
                        await responseMessage.Content.ReadAsStreamAsync(cancellationToken),
                        cancellationToken);

                var apiResponse = new ValueResponse<IndexingJobResultModel>
                {
                    Result = result,
                    Value = responseObject,
                    Error = result != Result.Error
                        ? null
                        : new ResponseError
                        {
                            Status = (int)responseMessage.StatusCode,
                            Message = await responseMessage.Content.ReadAsStringAsync(cancellationToken)
                        }
                };
                return apiResponse;
            }
        }

        /// <summary>
        /// Returns the status of an indexing job: a 200 response is deserialized from the stream;
        /// any other status yields Error with the status code and a message taken from problem
        /// details or the raw body.
        /// </summary>
        public async Task<ValueResponse<IndexingJobStatusModel>> GetIndexingJobStatusAsync(Id indexingJobId,
            CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{JournalServiceEndpoint}/indexing/{indexingJobId}/status");
            AddJobIdHeaders(request);

            using (var client = CreateHttpClient())
            {
                var responseMessage = await client.SendAsync(request, cancellationToken);
                var stream = await responseMessage.Content.ReadAsStreamAsync(cancellationToken);

                // Only 200 counts as success here; other 2xx codes fall through to the error
                // branch.
                if (responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var responseObject =
                        await _serializer.DeserializeAsync<IndexingJobStatusModel>(stream,
                            cancellationToken);
                    return new ValueResponse<IndexingJobStatusModel>
                    {
                        Result = Result.OK,
                        Value = responseObject
                    };
                }

                var valueResponse = new ValueResponse<IndexingJobStatusModel>
                {
                    Result = Result.Error,
                    Error = new ResponseError
                    {
                        Status = (int)responseMessage.StatusCode
                    }
                };

                // For application/problem+json bodies, the message is the Detail field or empty
                // when Detail is null; if the body deserializes to null, Message is left unset.
                if (responseMessage.Content.Headers.ContentType?.MediaType == "application/problem+json")
                {
                    var problemDetails = await _serializer.DeserializeAsync<ProblemDetailsModel>(stream, cancellationToken);

                    if (problemDetails != null)
                    {
                        valueResponse.Error.Message = problemDetails.Detail ?? string.Empty;
                    }
                }
                else
                {
                    valueResponse.Error.Message = await responseMessage.Content.ReadAsStringAsync(cancellationToken);
                }

                return valueResponse;
            }
        }

        /// <summary>
        /// Convenience overload that never sets the new-slot header.
        /// </summary>
        public async Task<Response> CloseIndexByLanguageAsync(string language, CancellationToken cancellationToken = default)
        {
            return await CloseIndexByLanguageAsync(language, false, cancellationToken);
        }

        /// <summary>
        /// Sends a DELETE for one language with softDelete=true, for example language en targets
        /// account?language_routing=en&amp;softDelete=true. Only the mapped result is returned,
        /// with no error text.
        /// </summary>
        public async Task<Response> CloseIndexByLanguageAsync(string language, bool useNewSlot,
            CancellationToken cancellationToken = default)
        {
            language.ValidateNotNullOrEmptyArgument(nameof(language));
            var url = $"{AccountEndpoint}?language_routing={language}&softDelete=true";
            var request = new HttpRequestMessage(HttpMethod.Delete, url);
            if (useNewSlot)
                request.Headers.Add(UseNewSlotHeader,"true");
            using (var client = CreateHttpClient())
            {
                using var result = await client.SendAsync(request, cancellationToken);
                return new Response
                {
                    Result = result.ToGraphResult()
                };
            }
        }

        /// <summary>
        /// Posts the language list to the v3 types endpoint; a null list throws
        /// ArgumentNullException before anything is sent, while an empty list is sent as an empty
        /// array.
        /// </summary>
        public async Task<Response> UpdateContentLanguagesAsync(IEnumerable<string> languages, bool useNewSlot, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(languages);

            // LanguagesUpdateModel fixes the JSON name to languages through JsonPropertyName, so
            // the property name does not depend on the naming policy in the shared options.
            var languagesModel = new LanguagesUpdateModel { Languages = languages };
            var request = new HttpRequestMessage(HttpMethod.Post, ContentTypeV3Endpoint)
            {
                Content = JsonContent.Create(languagesModel, options: CustomSerializer.JsonSerializerOptions)
            };

            if (useNewSlot)
            {
                request.Headers.Add(UseNewSlotHeader, "true");
            }

            using (var client = CreateHttpClient())
            using (var responseMessage = await client.SendAsync(request, cancellationToken))
            {
                var result = new Response
                {
                    Result = responseMessage.ToGraphResult()
                };

                if (!responseMessage.IsSuccessStatusCode)
                {
                    var responseString =
                        await responseMessage.Content.ReadAsStringAsync(cancellationToken);
                    if (!string.IsNullOrEmpty(responseString))
                    {
                        result.Error = new ResponseError
                        {
                            Message = $"Error when sending content languages: {responseString}"
                        };
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Validates the entry and then delegates to the generic sender with the clientlog path.
        /// The validation runs outside that method's try block, so anything it throws reaches the
        /// caller.
        /// </summary>
        public async Task SendLoggingAsync(Logging logging, CancellationToken cancellationToken = default)
        {
            logging.ValidateNotNullOrEmptyArgument(nameof(logging));
            await SendLoggingAsync(logging, LoggingEndpoint, cancellationToken);
        }

        /// <summary>
        /// Same delegation as SendLoggingAsync but to the journal/stream path.
        /// </summary>
        [Obsolete("This method is obsolete. Please use SendLoggingAsync instead.")]
        public async Task SendJournalStreamAsync<T>(T logging, CancellationToken cancellationToken = default)
        {
            logging.ValidateNotNullOrEmptyArgument(nameof(logging));
            await SendLoggingAsync(logging, JournalStreamEndpoint, cancellationToken);
        }

        /// <summary>
        /// Fire-and-forget style post: the payload is serialized with camelCase names, the job id
        /// header is added when available, and the response status is ignored.
        /// </summary>
        public async Task SendLoggingAsync<T>(T logging, string endpoint, CancellationToken cancellationToken = default)
        {
            try
            {
                // The options are built on every call through JsonSettings.Default with a callback
                // that sets camelCase naming.
                var content = JsonContent.Create(
                    logging,
                    options: JsonSettings.Default(configure =>
                    {
                        configure.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                    }));
                var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = content
                };
                AddJobIdHeaders(request);
                // The catch below swallows every exception, including serialization errors and
                // caller cancellation, so this method never reports failure.
                using (var client = CreateHttpClient())
                {
                    await client.SendAsync(request, cancellationToken);
                }
            }
            catch
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Posts a GraphQL query and variables on the extended-timeout client and returns the body
        /// text whatever the status, so server errors come back as the body text rather than as
        /// exceptions.
        /// </summary>
        public async Task<string> QueryAsync(string query, object variables, Dictionary<string, string> customHeaders = null, Dictionary<string, string> queryStringParams = null, CancellationToken cancellationToken = default)
        {
            var requestObj = JsonContent.Create(new { query, variables });

            var queryString = string.Empty;
            if (queryStringParams != null && queryStringParams.Any())
            {
               // Keys and values are percent-escaped and joined with ampersands in dictionary
               // enumeration order, for example {cache: false, a b: 1} becomes
               // ?cache=false&a%20b=1.
               queryString = "?" + string.Join("&", queryStringParams.Select(kvp => Uri.EscapeDataString(kvp.Key) + "=" + Uri.EscapeDataString(kvp.Value)));
            }

            var request = new HttpRequestMessage(HttpMethod.Post, $"{GraphQLEndpoint}{queryString}")
            {
                Content = requestObj
            };

            // Custom headers go through HttpRequestHeaders.Add, which rejects content header names
            // such as Content-Type and appends when a name repeats.
            if (customHeaders != null && customHeaders.Count > 0)
            {
                foreach (var customHeader in customHeaders)
                {
                    request.Headers.Add(customHeader.Key, customHeader.Value);
                }
            }

            // Only HttpRequestException is turned into an empty string; a timeout or cancellation
            // surfaces as TaskCanceledException and still propagates.
            try
            {
                using (var client = CreateHttpClient(ClientType.ExtendedTimeout))
                {
                    var response = await client.SendAsync(request, cancellationToken);
                    return await response.Content.ReadAsStringAsync(cancellationToken);
                }
            }
            catch (HttpRequestException)
            {
                // hide exception when try to query but Content Graph server is unavailable.
                return string.Empty;
            }
        }

        /// <summary>
        /// Blocks the calling thread until QueryAsync finishes; GetAwaiter().GetResult() rethrows
        /// the original exception rather than wrapping it in AggregateException.
        /// </summary>
        public string Query(string query, object variables, Dictionary<string, string> customHeaders = null,
            Dictionary<string, string> queryStringParams = null, CancellationToken cancellationToken = default)
        {
            return QueryAsync(query, variables, customHeaders, queryStringParams, cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<ValueResponse<StreamResponse>> StreamAsync(StreamOperation operation,
            CancellationToken cancellationToken = default)
        {
            return await StreamAsync(new[] { operation }, cancellationToken);
        }

        /// <summary>
        /// Sends a batch of stream operations as newline-delimited JSON to _stream and returns the
        /// parsed StreamResponse, the correlation id and the number of operations sent.
        /// </summary>
        public async Task<ValueResponse<StreamResponse>> StreamAsync(IEnumerable<StreamOperation> operations,
            CancellationToken cancellationToken = default)
        {

            // Materialized once so the count, validation and serialization all see the same items;
            // a null sequence makes ToArray throw ArgumentNullException.
            var operationsArray = operations.ToArray();

            // An empty batch sends no request and returns OK with an empty StreamResponse;
            // SentItemsCount keeps its default there.
            if (operationsArray.Length == 0) //do nothing
            {
                return new ValueResponse<StreamResponse>()
                {
                    Result = Result.OK,
                    Value = new StreamResponse()
                };
            }

            // Each operation is checked with IsValid before anything is serialized or sent.
            operationsArray.ValidateNotNullOrEmptyArguments(nameof(operations), x => x.IsValid());

            var contentStream = await operationsArray.ToStreamAsync(_serializer, cancellationToken);
            // The collection initializer on Headers calls Headers.Add, so the SentTime header
            // holds the UTC send time in DateTimeFormat.
            var request = new HttpRequestMessage(HttpMethod.Post, StreamingServiceEndpoint)
            {
                Content = NDJsonContent.CreateFromStream(contentStream),
                Headers = { { SentTimeHeader, DateTime.UtcNow.ToString(DateTimeFormat, CultureInfo.InvariantCulture) } }
            };
            AddJobIdHeaders(request);

            using (var client = CreateHttpClient())
            {
                using var responseMessage = await client.SendAsync(request, cancellationToken);

                // fetch X-Correlation-ID from response header. 
                var correlationId = responseMessage.Headers.Contains(ResponseCorrelationId)
                    ? responseMessage.Headers.GetValues(ResponseCorrelationId).FirstOrDefault()
                    : string.Empty;

                // On OK the body is parsed as StreamResponse, and a null result is replaced by an
                // empty one. On any other result, Value is empty and Error holds the status and
                // body text. SentItemsCount is the batch size either way.
                var result = responseMessage.ToGraphResult();
                return new ValueResponse<StreamResponse>
                {
                    CorrelationId = correlationId,
                    Result = result,
                    Value = result == Result.OK
                        ? await responseMessage.Content.ReadFromJsonAsync<StreamResponse>(cancellationToken: cancellationToken) ??
                          new StreamResponse()
                        : new StreamResponse(),
                    SentItemsCount = operationsArray.Length,
                    Error = result == Result.OK
                        ? null
                        : new ResponseError
                        {
                            Status = (int)responseMessage.StatusCode,
                            Message = await responseMessage.Content.ReadAsStringAsync(cancellationToken)
                        }
                };
            }
        }

        /// <summary>
        /// Request body for the language update, carrying only the languages list.
        /// </summary>
        private sealed class LanguagesUpdateModel
        {
            /// <summary>
            /// Pins the JSON property name to languages whatever naming policy the serializer
            /// options apply.
            /// </summary>
            [JsonPropertyName("languages")]
            public IEnumerable<string> Languages { get; set; }
        }
    }
}
