/*
 * Serializes and deserializes JSON with one shared options instance. It omits null-valued
 * properties and leaves characters such as <, > and non-ASCII text unescaped. The string overload
 * writes into a memory stream through the stream overload and then decodes the UTF-8 bytes, so
 * both overloads produce the same output.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base.Serializer
{
    public class CustomSerializer : ISerializer
    {
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        public static JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions
        {
            IgnoreNullValues = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public CustomSerializer()
        {
            _jsonSerializerOptions = JsonSerializerOptions;
        }

        public async Task<T> DeserializeAsync<T>(Stream stream, CancellationToken cancellationToken = default)
        {
            return await JsonSerializer.DeserializeAsync<T>(stream, _jsonSerializerOptions, cancellationToken);
        }

        public async Task<string> SerializeAsync<T>(T data, CancellationToken cancellationToken = default)
        {
            using var stream = new MemoryStream();
            await SerializeAsync(data, stream, cancellationToken);

            // System.Text.Json writes UTF-8 without a byte-order mark, so decoding yields plain
            // JSON text.
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public async Task SerializeAsync<T>(T data, Stream stream, CancellationToken cancellationToken = default)
        {
            await JsonSerializer.SerializeAsync(stream, data, _jsonSerializerOptions, cancellationToken);
        }
    }
}
