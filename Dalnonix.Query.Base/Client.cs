/*
 * Wraps one HttpClient, built once in the public constructor, and sends every call through it to a
 * relative endpoint under the base address. Each request passes through a handler list of optional
 * HMAC signing, then ServiceExceptionHandler and PolicyHandler, and carries a User-Agent and an
 * "epi-single" Authorization header with the key. Request bodies are JSON, either passed in raw or
 * produced by the shared serializer, and the bulk stream call sends newline-delimited JSON. Most
 * methods turn the HTTP status into a Result through ToFindResult, while extraction and
 * indexing-job pushes apply their own status tests, and client logging discards every failure.
 */
using EPiServer.Turnstile.Contracts.Hmac;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Models.Internal;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Base.Connection;
using Dalnonix.Query.Base.Internal;
using Dalnonix.Query.Base.Internal.Helpers;
using Dalnonix.Query.Base.Serializer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base
{
    public class Client : IClient
    {
        private const string ContentTypeEndpoint = "contenttype";
        private static readonly string ExtractServiceEndpoint = "extract";
        private const string JournalServiceEndpoint = "journal";
        private const string AccountEndpoint = "account";
        private const string LoggingEndpoint = "clientlog";
        private const string StreamingServiceEndpoint = "_stream";
        private const string ContentSourceEndpoint = "api/content/v3/sources";
        private const string DocEndpoint = "_doc";
        private const string GraphQLEndpoint = "content/v2";
        private const string NewDeploymentHeader = "cg-deploy-new";

        /// <summary>
        /// Posts the content-type JSON unchanged, after rejecting null or empty input, and keeps
        /// only the status. 201 and 204 map to Ok, and any other status goes through its enum name,
        /// so 200 ("OK") also yields Ok.
        /// </summary>
        public async Task<Response> SendContentTypeAsync(string contentTypes, CancellationToken cancellationToken = default)
        {
            ObjectExtensions.ValidateNotNullOrEmptyArgument(contentTypes, nameof(contentTypes));

            var request = new HttpRequestMessage(HttpMethod.Post, ContentTypeEndpoint)
            {
                Content = new JsonContent(contentTypes)
            };
            var response = await HttpClient.SendAsync(request, cancellationToken);

            return new Response
            {
                Result = response.ToFindResult(Result.Ok)
            };
        }

        private static string USER_AGENT => $"EPiServer-Find-NET-API/{typeof(Client).Assembly.GetName().Version}";

        /// <summary>
        /// Virtual so a derived type can supply its own client. The internal constructor leaves it
        /// null, so sending requests needs either the public constructor or an override.
        /// </summary>
        internal virtual HttpClient HttpClient { get; }
        internal virtual ISerializer Serializer { get; }

        /// <summary>
        /// Sets only the serializer. The public constructor chains here first, so both paths share
        /// the same serializer setup.
        /// </summary>
        internal Client()
        {
            Serializer = CreateSerializer();
        }

        public Client(string baseAddress, string key, string secret = "")
            : this()
        {
            ObjectExtensions.ValidateNotNullArgument(baseAddress, nameof(baseAddress));
            ObjectExtensions.ValidateNotNullArgument(key, nameof(key));

            // Handlers go to the factory in insertion order. The HMAC handler is added only when a
            // secret is given, so without one the epi-single header alone authorizes requests.
            var handlers = new List<DelegatingHandler>();
            if (!string.IsNullOrWhiteSpace(secret))
            {
                // The secret must be Base64, since Convert.FromBase64String throws FormatException
                // otherwise and a bad secret fails construction.
                handlers.Add(
                    new HmacMessageHandler(
                        new DefaultHmacDeclarationFactory(
                            new Sha256HmacAlgorithm(Convert.FromBase64String(secret))
                        ),
                        key
                    )
                );
            }

            handlers.Add(new ServiceExceptionHandler());
            handlers.Add(new PolicyHandler());
            // The lambda builds a fresh array from the list each time the factory calls it.
            var handlerFactory = new DelegatingHandlerFactory(() => handlers.ToArray());
            baseAddress = SafeUrl(baseAddress);
            HttpClient = CreateHttpClient(baseAddress, key, handlerFactory);
        }

        private static HttpClient CreateHttpClient(string baseAddress, string key, DelegatingHandlerFactory delegatingHandlerFactory)
        {
            return new HttpClient(delegatingHandlerFactory.Create(new HttpClientHandler()))
            {
                BaseAddress = new Uri(baseAddress),
                DefaultRequestHeaders =
                {
                    { "User-Agent", USER_AGENT },
                    { "Authorization", $"epi-single {key}" }
                },
            };
        }

        private static ISerializer CreateSerializer() => new CustomSerializer();

        /// <summary>
        /// Parsing through Uri rejects relative or malformed strings. The exception is rewrapped,
        /// so callers see ArgumentException with the same message and the original as inner
        /// exception.
        /// </summary>
        internal static string SafeUrl(string url)
        {
            ObjectExtensions.ValidateNotNullArgument(url, nameof(url));
            try
            {
                var newUri = new Uri(url);
                return newUri.AbsoluteUri;
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message, ex);
            }
        }

        public async Task<ValueResponse<Extract>> ExtractAsync(Stream stream, TimeSpan? cache = null, CancellationToken cancellationToken = default)
        {
            ObjectExtensions.ValidateNotNullArgument(stream, nameof(stream));

            // The cache query key is always sent. With no duration it has no value; with one, the
            // total seconds are written in invariant culture plus "s". For example, 90 seconds
            // gives "=90s" and 1.5 seconds gives "=1.5s", never "1,5".
            var endpointWithCache = !cache.HasValue
                ? $"{ExtractServiceEndpoint}?{CacheConstants.CacheParamKey}"
                : $"{ExtractServiceEndpoint}?{CacheConstants.CacheParamKey}={cache.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture)}s";

            byte[] bytes;
            // A MemoryStream is copied whole through ToArray, which ignores its current Position.
            // Any other stream is read from its current position into a temporary buffer in
            // 81920-byte chunks.
            if (stream is MemoryStream memoryStream)
            {
                bytes = memoryStream.ToArray();
            }
            else
            {
                using (memoryStream = new MemoryStream())
                {
                    await stream.CopyToAsync(memoryStream, 81920, cancellationToken);
                    bytes = memoryStream.ToArray();
                }
            }

            // System.Text.Json writes the byte array as a Base64 string inside the JSON body.
            var requestData = new ExtractData
            {
                Data = bytes
            };

            var ct = new JsonContent(await Serializer.SerializeAsync(requestData, cancellationToken));
            var responseMessage = await HttpClient.PostAsync(endpointWithCache, ct, cancellationToken);
            // Only exactly 200 counts as success here, whereas ToFindResult also accepts 201 and
            // 204.
            var result = new ValueResponse<Extract>
            {
                Result = responseMessage.StatusCode.Equals(HttpStatusCode.OK) ? Result.Ok : Result.Error
            };

            if (result.Result is Result.Ok)
            {
                // The body is deserialized only on success. On failure, the raw body text and
                // numeric status go into Error and Value stays unset.
                result.Value = await Serializer.DeserializeAsync<Extract>(
                  await responseMessage.Content.ReadAsStreamAsync(),
                  cancellationToken
                );
            }
            else
            {
                result.Error = new ResponseError
                {
                    Message = await responseMessage.Content.ReadAsStringAsync(),
                    Status = (int)responseMessage.StatusCode
                };

            }

            return result;
        }

        public async Task<ValueResponse<string>> GetJournalDataAsync(string journalId, CancellationToken cancellationToken = default)
        {
            // Value holds the raw body whatever the status, so callers must check Result before
            // using it. Error is filled only when the status maps to Result.Error.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{JournalServiceEndpoint}/stream/{journalId}");
            var responseMessage = await HttpClient.SendAsync(request, cancellationToken);
            var json = await responseMessage.Content.ReadAsStringAsync();

            return new ValueResponse<string>
            {
                Result = responseMessage.ToFindResult(Result.Ok),
                Value = json,
                Error = responseMessage.ToFindResult(Result.Ok) != Result.Error ? null : new ResponseError
                {
                    Status = (int)responseMessage.StatusCode,
                    Message = json
                }
            };
        }

        public async Task<ValueResponse<string>> PushIndexingJobResult(IndexingJobResultModel indexingJobResult, CancellationToken cancellationToken = default)
        {
            var content = new JsonContent(await Serializer.SerializeAsync(indexingJobResult, cancellationToken));
            var request = new HttpRequestMessage(HttpMethod.Post, "journal/indexing")
            {
                Content = content
            };

            var responseMessage = await HttpClient.SendAsync(request, cancellationToken);
            var result = await responseMessage.Content.ReadAsStringAsync();
            // Any numeric status below 399 counts as Ok, so 201 or 302 succeed and 400 fails. The
            // body text is returned as Value in both cases.
            var pushIndexingResult = Convert.ToInt32(responseMessage.StatusCode) < 399 ? Result.Ok : Result.Error;

            return new ValueResponse<string>
            {
                Result = pushIndexingResult,
                Value = result,
                Error = pushIndexingResult == Result.Ok ?
                        null :
                        new ResponseError
                        {
                            Status = (int)responseMessage.StatusCode,
                            Message = result
                        }
            };
        }

        public async Task<ValueResponse<IndexingJobResultModel>> GetIndexingJobResult(Id indexingJobId, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{JournalServiceEndpoint}/indexing/{indexingJobId}");

            var responseMessage = await HttpClient.SendAsync(request, cancellationToken);
            var status = responseMessage.ToFindResult(Result.Ok);
            // Deserialization runs only when the status does not map to Result.Error.
            var result = status != Result.Error
                ? await Serializer.DeserializeAsync<IndexingJobResultModel>(await responseMessage.Content.ReadAsStreamAsync(), cancellationToken)
                : default;

            return new ValueResponse<IndexingJobResultModel>
            {
                Result = status,
                Value = result,
                Error = status != Result.Error ? null : new ResponseError
                {
                    Status = (int)responseMessage.StatusCode,
                    Message = await responseMessage.Content.ReadAsStringAsync()
                }
            };
        }

        public async Task<ValueResponse<IndexingJobStatusModel>> GetIndexingJobStatusAsync(Id indexingJobId, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{JournalServiceEndpoint}/indexing/{indexingJobId}/status");

            var responseMessage = await HttpClient.SendAsync(request, cancellationToken);
            var result = responseMessage.ToFindResult(Result.Ok);

            return new ValueResponse<IndexingJobStatusModel>
            {
                Result = result,
                Value = result == Result.Error ? null : await Serializer.DeserializeAsync<IndexingJobStatusModel>(await responseMessage.Content.ReadAsStreamAsync(), cancellationToken),
                Error = result != Result.Error ? null : new ResponseError
                {
                    Status = (int)responseMessage.StatusCode,
                    Message = await responseMessage.Content.ReadAsStringAsync()
                }
            };
        }

        public async Task<Response> SendContentTypeToNewDeploymentAsync(string contentTypes, CancellationToken cancellationToken = default)
        {
            ObjectExtensions.ValidateNotNullOrEmptyArgument(contentTypes, nameof(contentTypes));

            var request = new HttpRequestMessage(HttpMethod.Post, ContentTypeEndpoint)
            {
                Content = new JsonContent(contentTypes)
            };
            request.Headers.Add(NewDeploymentHeader, "true");
            var response = await HttpClient.SendAsync(request, cancellationToken);

            return new Response
            {
                Result = response.ToFindResult(Result.Ok)
            };
        }

        /// <summary>False only when the service answers 404 for the source.</summary>
        public async Task<bool> CheckExistingSourceAsync(string source = "default", CancellationToken cancellationToken = default)
        {
            var response = await HttpClient.GetAsync($"{ContentSourceEndpoint}?id={source}", cancellationToken);
            return response.StatusCode != HttpStatusCode.NotFound;
        }

        /// <summary>Resets a source: its content types and data are deleted.</summary>
        public async Task<Response> PurgeContentTypeAndDataAsync(string source = "default", CancellationToken cancellationToken = default)
        {
            var response = await HttpClient.DeleteAsync($"{ContentSourceEndpoint}?id={source}&mode=reset", cancellationToken);
            var result = response.ToFindResult(Result.Ok);

            return new Response
            {
                Result = result,
                Error = result != Result.Error ? null : new ResponseError
                {
                    Status = (int)response.StatusCode,
                    Message = await response.Content.ReadAsStringAsync()
                }
            };
        }

        /// <summary>Posts one document to _doc/{Id} with its language routing and optional hash version and version.</summary>
        public async Task<Response> SendDocAsync(SendDocOptions options, CancellationToken cancellationToken = default)
        {
            ObjectExtensions.ValidateNotNullOrEmptyArgument(options.DocContent, "options.DocContent");

            var hashVersion = options.HashVersion != null ? $"&hashVersion={Uri.EscapeDataString(options.HashVersion)}" : null;
            var version = string.IsNullOrEmpty(options.Version) ? null : "&version=" + options.Version;
            var request = new HttpRequestMessage(HttpMethod.Post, $"{DocEndpoint}/{options.Id}?language_routing={options.LanguageRouting}{hashVersion}{version}")
            {
                Content = new JsonContent(options.DocContent)
            };
            var response = await HttpClient.SendAsync(request, cancellationToken);
            var result = response.ToFindResult(Result.Ok);

            return new Response
            {
                Result = result,
                Error = result != Result.Error ? null : new ResponseError
                {
                    Status = (int)response.StatusCode,
                    Message = await response.Content.ReadAsStringAsync()
                }
            };
        }

        /// <summary>
        /// Posts a GraphQL query with its variables and returns the response text; an unreachable
        /// service gives an empty string.
        /// </summary>
        public async Task<string> QueryAsync(string query, object variables, Dictionary<string, string> customHeaders = null, Dictionary<string, string> queryStringParams = null, CancellationToken cancellationToken = default)
        {
            var queryString = queryStringParams != null && queryStringParams.Any()
                ? "?" + string.Join("&", queryStringParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)))
                : string.Empty;
            var request = new HttpRequestMessage(HttpMethod.Post, $"{GraphQLEndpoint}{queryString}")
            {
                Content = new JsonContent(System.Text.Json.JsonSerializer.Serialize(new { query, variables }))
            };
            foreach (var header in customHeaders ?? new Dictionary<string, string>())
            {
                request.Headers.Add(header.Key, header.Value);
            }

            try
            {
                var response = await HttpClient.SendAsync(request, cancellationToken);
                return await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException)
            {
                return string.Empty;
            }
        }

        public string Query(string query, object variables, Dictionary<string, string> customHeaders = null, Dictionary<string, string> queryStringParams = null, CancellationToken cancellationToken = default)
        {
            return QueryAsync(query, variables, customHeaders, queryStringParams, cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<Response> CloseIndexByLanguageAsync(string languageId, CancellationToken cancellationToken = default)
        {
            ObjectExtensions.ValidateNotNullOrEmptyArgument(languageId, nameof(languageId));

            // Sends DELETE with softDelete=true, so "en" gives
            // "account?language_routing=en&softDelete=true". Null or empty ids are rejected first.
            var url = $"{AccountEndpoint}?language_routing={languageId}&softDelete=true";
            var request = new HttpRequestMessage(HttpMethod.Delete, url);
            var response = await HttpClient.SendAsync(request, cancellationToken);

            return new Response
            {
                Result = response.ToFindResult(Result.Ok)
            };
        }

        public async Task<Response> OpenIndexByLanguageAsync(string languageId, CancellationToken cancellationToken = default)
        {
            ObjectExtensions.ValidateNotNullOrEmptyArgument(languageId, nameof(languageId));

            // PUT to the same account route, without the softDelete flag, opens the language
            // index.
            var url = $"{AccountEndpoint}?language_routing={languageId}";
            var request = new HttpRequestMessage(HttpMethod.Put, url);
            var response = await HttpClient.SendAsync(request, cancellationToken);

            return new Response
            {
                Result = response.ToFindResult(Result.Ok)
            };
        }

        public async Task<Response> HandleIndexByLanguageAsync(string languageId, bool? openIndex, CancellationToken cancellationToken = default)
        {
            // Only true opens the index; false and null both close it.
            return openIndex == true
             ? await OpenIndexByLanguageAsync(languageId, cancellationToken)
             : await CloseIndexByLanguageAsync(languageId, cancellationToken);

        }

        public async Task SendLoggingAsync(Logging logging, CancellationToken cancellationToken = default)
        {
            // Everything, including the argument check, is inside the try, and the empty catch
            // drops every exception. So logging never throws into the caller and gives no sign of
            // failure.
            try
            {
                ObjectExtensions.ValidateNotNullOrEmptyArgument(logging, nameof(logging));

                var request = new HttpRequestMessage(HttpMethod.Post, LoggingEndpoint)
                {
                    Content = new JsonContent(logging.ToJson())
                };
                var response = await HttpClient.SendAsync(request, cancellationToken);
            }
            catch { }
        }

        public async Task<ValueResponse<StreamResponse>> StreamAsync(StreamOperation operation, CancellationToken cancellationToken = default)
        {
            // Wraps the single operation in a one-item list and reuses the batch path, so it gets
            // the same validation.
            return await StreamAsync(new List<StreamOperation> { operation }, cancellationToken);
        }

        public async Task<ValueResponse<StreamResponse>> StreamAsync(IEnumerable<StreamOperation> operations, CancellationToken cancellationToken = default)
        {
            // Validation runs before the body is built, with each operation's IsValid supplied as
            // the check.
            ObjectExtensions.ValidateNotNullOrEmptyArguments(operations, nameof(operations), x => x.IsValid());

            // Builds the request body as a stream from the operations, passing this client along.
            var requestBody = await operations.ToStreamAsync(this, cancellationToken);

            // The stream is sent as application/x-ndjson without first being read into a string.
            var request = new HttpRequestMessage(HttpMethod.Post, StreamingServiceEndpoint)
            {
                Content = NDJsonContent.CreateFromStream(requestBody)
            };
            // The response is disposed when the method ends, after its body has been read into a
            // string.
            using var responseMessage = await HttpClient.SendAsync(request, cancellationToken);
            var result = await responseMessage.Content.ReadAsStringAsync();

            // Value is parsed from the body whatever the status. Error is added only when the
            // status maps to Result.Error.
            return new ValueResponse<StreamResponse>
            {
                Result = responseMessage.ToFindResult(Result.Ok),
                Value = result.ToObject<StreamResponse>(),
                Error = responseMessage.ToFindResult(Result.Ok) != Result.Error ? null : new ResponseError
                {
                    Status = (int)responseMessage.StatusCode,
                    Message = result
                }
            };
        }
    }
}
