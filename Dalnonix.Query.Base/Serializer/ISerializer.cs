/*
 * Serializes request bodies and deserializes response bodies for the client.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base.Serializer
{
    public interface ISerializer
    {
        Task<T> DeserializeAsync<T>(Stream stream, CancellationToken cancellationToken = default);
        Task<string> SerializeAsync<T>(T data, CancellationToken cancellationToken = default);
        Task SerializeAsync<T>(T data, Stream stream, CancellationToken cancellationToken = default);
    }
}
