/*
 * Newline-delimited JSON request bodies, built either from a string or directly from a stream,
 * labelled application/x-ndjson.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Dalnonix.Query.Base.Internal
{
    internal class NDJsonContent : StringContent
    {
        public const string JsonMediaType = "application/x-ndjson";

        public NDJsonContent(string json)
          : base(json, Encoding.UTF8, JsonMediaType)
        {
        }

        /// <summary>
        /// The stream is sent from its current position without buffering and is disposed along
        /// with the returned StreamContent. Unlike the string constructor, this sets no charset.
        /// </summary>
        public static StreamContent CreateFromStream<T>(T stream) where T : Stream
        {
            return new StreamContent(stream)
            {
                Headers =
                {
                    ContentType = new MediaTypeHeaderValue(JsonMediaType)
                }
            };
        }
    }
}
