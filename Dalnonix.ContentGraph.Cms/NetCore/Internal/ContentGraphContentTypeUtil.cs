/*
 * Cleans a content type payload before handing it to a caller-supplied send delegate. One overload
 * serves delegates that also take a header hook, which is passed through untouched.
 */
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Models;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.NetCore.Internal
{
    internal static class ContentGraphContentTypeUtil
    {
        public static async Task<Response> SendContentTypeAsync(string contentTypes,
            Func<string, CancellationToken, Task<Response>> sendContentType, CancellationToken cancellationToken = default)
        {
            return await sendContentType.Invoke(RemoveEmptyLanguages(contentTypes), cancellationToken);
        }

        public static async Task<Response> SendContentTypeAsync(string contentTypes,
            Func<string, Action<HttpRequestMessage>, CancellationToken, Task<Response>> sendContentType,
            Action<HttpRequestMessage> addHeader = null, CancellationToken cancellationToken = default)
        {
            return await sendContentType.Invoke(RemoveEmptyLanguages(contentTypes), addHeader, cancellationToken);
        }

        private static string RemoveEmptyLanguages(string contentTypes)
        {
            // Only the five fields mapped on the result model are carried into the re-serialized
            // payload. The payload must contain a languages array, since a null list cannot be
            // filtered.
            var contentTypeDeserializerResult = JsonConvert.DeserializeObject<ContentTypeDeserializerResult>(contentTypes);
            // Drops null and empty entries while keeping order, e.g. ["en", "", "sv"] becomes
            // ["en", "sv"].
            contentTypeDeserializerResult.Languages = contentTypeDeserializerResult.Languages.Where(x => !string.IsNullOrEmpty(x)).Select(x => x).ToList();
            return ContentSerializer.SerializeContent(contentTypeDeserializerResult);
        }
    }
}
