/*
 * Writes stream operations as newline-delimited JSON: per operation an action line
 * {"<action>":{"_id":..,"language_routing":..}} and, for an index operation, the document line.
 * A string document is taken as JSON text and written as it is.
 */
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Serializer;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base.Internal
{
    internal static class StreamOperationExtensions
    {
        /// <summary>
        /// Takes the serializer from the client and delegates, so both overloads write the same
        /// bytes.
        /// </summary>
        internal static Task<MemoryStream> ToStreamAsync(this IEnumerable<StreamOperation> operations, Client client, CancellationToken cancellationToken = default)
            => operations.ToStreamAsync(client.Serializer, cancellationToken);

        /// <summary>
        /// For an operation with Action "index" and body {"a":1}, the stream holds
        /// {"index":&lt;operation serialized&gt;} then {"a":1}, each line ending in \n; an empty
        /// sequence gives an empty stream.
        /// </summary>
        internal static async Task<MemoryStream> ToStreamAsync(this IEnumerable<StreamOperation> operations, ISerializer serializer, CancellationToken cancellationToken = default)
        {
            var stream = new MemoryStream();
            var newLine = Encoding.UTF8.GetBytes("\n");
            foreach (var operation in operations)
            {
                var header = Encoding.UTF8.GetBytes($"{{\"{operation.Action}\":");
                await stream.WriteAsync(header, cancellationToken);
                await serializer.SerializeAsync<object>(operation, stream, cancellationToken);
                await stream.WriteAsync(Encoding.UTF8.GetBytes("}\n"), cancellationToken);

                var document = operation.Body;
                // An operation without a body writes only its action line.
                if (document != null)
                {
                    if (document is string json)
                    {
                        // Removing CR and LF keeps the record on one line; valid JSON can hold raw
                        // line breaks only as whitespace between tokens, so no value is changed.
                        await stream.WriteAsync(Encoding.UTF8.GetBytes(json.Replace("\r", "").Replace("\n", "")), cancellationToken);
                    }
                    else
                    {
                        await serializer.SerializeAsync(document, stream, cancellationToken);
                    }
                    await stream.WriteAsync(newLine, cancellationToken);
                }
            }

            // Rewound so the caller reads from the start; the caller owns the returned stream and
            // disposes it.
            stream.Position = 0;
            return stream;
        }
    }
}
