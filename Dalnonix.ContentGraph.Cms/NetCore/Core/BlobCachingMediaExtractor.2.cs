/*
 * Extracts information from a media item's binary data through the client and caches each result
 * as JSON in a blob inside the media's binary data container. For media that supports change
 * tracking, a cached record is reused when its stored timestamp is less than a second away from
 * the media's Saved time. Otherwise the binary is read, sent for extraction, and a successful
 * result is written back over the blob. Media without change tracking goes to the client every
 * time and never reads or writes a blob. The ExistAsync extension reports a missing blob as false.
 */
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using Microsoft.Extensions.FileProviders;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Azure;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    internal class BlobCachingMediaExtractor
    {
        private const string BlobName = "ExtractedMediaInformation";
        private readonly IBlobFactory _blobFactory;
        private readonly IClient _client;

        public BlobCachingMediaExtractor(IBlobFactory blobFactory, IClient client)
        {
            _blobFactory = blobFactory;
            _client = client;
        }

        public async Task<ValueResponse<Extract>> ExtractMediaAsync(IContentMedia contentMedia, CancellationToken cancellationToken = default)
        {
            // The Saved timestamp is the only freshness key, so when the media is not
            // change-trackable the blob stays null and no cache lookup happens.
            var trackable = contentMedia as IChangeTrackable;
            Blob blob = null;
            if (trackable != null)
            {
                blob = _blobFactory.GetBlob(BuildBlobUri(contentMedia));
                if (await blob.ExistAsync())
                {
                    using var mediaStream = blob.OpenRead();
                    var metadata = await JsonSerializer.DeserializeAsync<CachedMediaExtract>(mediaStream, cancellationToken: cancellationToken);
                    if (metadata != null)
                    {
                        // The difference is absolute and truncated to whole seconds, e.g. cached
                        // 10:00:00.4 against saved 10:00:00.9 gives 0 and is a hit, while
                        // 10:00:01.5 gives 1 and forces extraction.
                        var dateDiff = GetDifferenceInSeconds(metadata.LastModifiedUtc, trackable.Saved.ToUniversalTime());
                        if (dateDiff < 1)
                        {
                            return new ValueResponse<Extract> {Value = metadata.ExtractedValue, Result = Result.Success};
                        }
                    }
                }
            }

            // Reached on a cache miss, on a null deserialized record, or for non-trackable media.
            var fileInfo = await contentMedia.BinaryData.AsFileInfoAsync(trackable?.Saved);
            var blobStream = fileInfo.CreateReadStream();
            try
            {
                var extractedValue = await _client.ExtractAsync(blobStream, cancellationToken: cancellationToken);
                // Because blob is assigned whenever trackable is non-null, blob is never null when
                // this branch runs.
                if (extractedValue.Result == Result.Success && trackable != null)
                {
                    using var mediaStream = blob.OpenWrite();
                    // The UTC Saved time is stored so the next lookup compares like with like.
                    await JsonSerializer.SerializeAsync(mediaStream, new CachedMediaExtract(trackable.Saved.ToUniversalTime(), extractedValue.Value), cancellationToken: cancellationToken);
                }

                return extractedValue;
            }
            finally
            {
                // The read stream is disposed whether extraction returns or throws.
                if (blobStream != null)
                    await blobStream.DisposeAsync();
            }
        }

        private static int GetDifferenceInSeconds(DateTime previous, DateTime current)
            => (int)Math.Abs((previous - current).TotalSeconds);

        /// <summary>
        /// One blob per content link, named by the fixed prefix, the content link and ".json",
        /// placed under the media's binary data container.
        /// </summary>
        internal static Uri BuildBlobUri(IContentMedia contentMedia)
            => new Uri($"{contentMedia.BinaryDataContainer}/{BlobName}_{contentMedia.ContentLink}.json");

        /// <summary>
        /// Record serialized to and from the cache blob with System.Text.Json.
        /// </summary>
        internal record CachedMediaExtract(DateTime LastModifiedUtc, Extract ExtractedValue);
    }

    internal static class BlobExtensions
    {
        /// <summary>
        /// Checks if a file/blob exist.
        /// </summary>
        /// <param name="blob">Blob in with the Uri.</param>
        /// <returns>Flag indicating if the requested file/blob exist or not.</returns>
        internal static async Task<bool> ExistAsync(this Blob blob)
        {
            // Only a 404 RequestFailedException is turned into false; any other failure propagates
            // to the caller.
            try
            {
                var info = await blob.AsFileInfoAsync();
                return info.Exists;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                return false;
            }
        }
    }
}
