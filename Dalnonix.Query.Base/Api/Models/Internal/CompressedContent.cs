/*
 * HTTP content that compresses the wrapped content when sent ("br" or "gzip") and names the
 * encoding in Content-Encoding.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base.Api.Models.Internal
{
    public class CompressedContent : HttpContent
    {
        private readonly HttpContent _content;
        private readonly string _encodingType;

        public CompressedContent(HttpContent content, string encodingType)
        {
            _content = content;
            // The value is lower-cased so that "BR" also selects Brotli below. Any other value is
            // compressed with gzip, while the header still names the value as given.
            _encodingType = encodingType.ToLowerInvariant();
            // The wrapped content's headers, such as Content-Type, are copied so the new content
            // describes the same body.
            foreach (var header in content.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            Headers.ContentEncoding.Add(_encodingType);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            Stream compressed = _encodingType == "br"
                ? new BrotliStream(stream, CompressionMode.Compress, leaveOpen: true)
                : new GZipStream(stream, CompressionMode.Compress, leaveOpen: true);
            // Disposing the compressor writes its final block, and leaveOpen keeps the outgoing
            // stream itself open for the caller.
            await using (compressed)
            {
                await _content.CopyToAsync(compressed);
            }
        }

        /// <summary>
        /// The compressed size is not known until the body has been written, so the length is
        /// reported as unknown.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }
    }
}
