/*
 * Runs the client's extraction on a media item's binary and caches the returned Extract as JSON in
 * a blob in the binary's container, so each file is sent for extraction only while no cache blob
 * exists. ExtractMediaAsync writes that blob only when none exists yet and the extraction
 * succeeded. GetExtractedMediaAsync only reads it back, falling back to a blob named after the
 * content link. A read therefore fails until an extraction has been stored. The ExistAsync helper
 * turns a 404 from Azure storage into false.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Azure;

using EPiServer.Core;
using EPiServer.Framework.Blobs;

using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    internal sealed class BlobCachingMediaExtractor
    {
        /// <summary>
        /// Prefix shared by the current and legacy blob names; only the key after it differs.
        /// </summary>
        private const string BlobName = "ExtractedMediaInformation";

        private readonly IBlobFactory _blobFactory;
        private readonly IClient _client;
        private readonly ILogger<BlobCachingMediaExtractor> _logger;
        private readonly IOptions<QueryOptions> _queryOptions;

        public BlobCachingMediaExtractor(
            IBlobFactory blobFactory,
            IClient client,
            ILogger<BlobCachingMediaExtractor> logger,
            IOptions<QueryOptions> queryOptions)
        {
            _blobFactory = blobFactory;
            _client = client;
            _logger = logger;
            _queryOptions = queryOptions;
        }

        /// <summary>
        /// Serialized record stored in the blob; renaming ExtractedValue changes the JSON property
        /// name, and blobs with the old name would then deserialize with a null value.
        /// </summary>
        internal sealed record CachedMediaExtract(Extract? ExtractedValue);

        /// <summary>
        /// Returns Failed when there is no binary or neither cache blob exists; it never starts an
        /// extraction itself.
        /// </summary>
        public async Task<ValueResponse<Extract?>> GetExtractedMediaAsync(IContentMedia contentMedia, CancellationToken cancellationToken = default)
        {
            if (contentMedia.BinaryData is null)
            {
                return new ValueResponse<Extract?>
                {
                    Result = Result.Failed
                };
            }

            var oldBlob = _blobFactory.GetBlob(BuildBlobUri(contentMedia));

            var blobExist = await oldBlob.ExistAsync().ConfigureAwait(false);
            if (!blobExist)
            {
                // Falls back to the name keyed by content link, so extracts stored under that name
                // remain readable.
                var legacyBlob = _blobFactory.GetBlob(BuildLegacyBlobUri(contentMedia));
                if (await legacyBlob.ExistAsync().ConfigureAwait(false))
                {
                    oldBlob = legacyBlob;
                }
                else
                {
                    return new ValueResponse<Extract?>
                    {
                        Result = Result.Failed
                    };
                }
            }

            using (var mediaStream = oldBlob.OpenRead())
            {
                var cachedMediaExtract = await JsonSerializer.DeserializeAsync<CachedMediaExtract>(mediaStream, cancellationToken: cancellationToken).ConfigureAwait(false);

                // A JSON null document is reported as Failed, while a record whose ExtractedValue
                // is null still counts as Success with a null value.
                return cachedMediaExtract is not null
                    ? new ValueResponse<Extract?>
                    {
                        Value = cachedMediaExtract.ExtractedValue,
                        Result = Result.Success
                    }
                    : new ValueResponse<Extract?>
                    {
                        Result = Result.Failed
                    };
            }
        }

        /// <summary>
        /// Keyed by the last segment of the binary ID, e.g. an ID ending in /abc/file.pdf gives
        /// ExtractedMediaInformation_file.pdf.json.
        /// </summary>
        internal static Uri BuildBlobUri(IContentMedia contentMedia) => new($"{contentMedia.BinaryDataContainer}/{BlobName}_{contentMedia.BinaryData.ID.Segments.Last()}.json");

        /// <summary>
        /// Legacy name, keyed by the content link's string form instead of the binary ID.
        /// </summary>
        internal static Uri BuildLegacyBlobUri(IContentMedia contentMedia) => new($"{contentMedia.BinaryDataContainer}/{BlobName}_{contentMedia.ContentLink}.json");

        /// <summary>
        /// Only the current blob name is checked, so a blob stored under the legacy name alone does
        /// not stop a new extraction.
        /// </summary>
        public async Task ExtractMediaAsync(IContentMedia contentMedia, CancellationToken cancellationToken = default)
        {
            if (contentMedia.BinaryData is null)
            {
                return;
            }

            var changeTrackable = contentMedia as IChangeTrackable;
            var oldBlob = _blobFactory.GetBlob(BuildBlobUri(contentMedia));
            if (await oldBlob.ExistAsync().ConfigureAwait(false))
            {
                return;
            }

            // Passes the UTC saved time when the media implements IChangeTrackable, otherwise
            // null.
            var blobFileInfo = await contentMedia.BinaryData.AsFileInfoAsync(changeTrackable?.Saved.ToUniversalTime());

            var blobStream = blobFileInfo.CreateReadStream();

            await using (blobStream)
            {
                // A file of exactly the limit is still sent; larger files are skipped with no log
                // and no blob, so reads for them keep returning Failed.
                if (blobStream.Length <= _queryOptions.Value.MaxAllowedExtractionSizeBytes)
                {
                    var response = await _client.ExtractAsync(blobStream, cancellationToken: cancellationToken).ConfigureAwait(false);

                    // Nothing is written on failure, so the next call tries the extraction again.
                    if (response is not null && response.Result is Result.Success && response.Value is not null)
                    {
                        using var writeStream = oldBlob.OpenWrite();
                        await JsonSerializer.SerializeAsync(writeStream, new CachedMediaExtract(response.Value), cancellationToken: cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // The error message can be null when the response or its error is missing.
                        _logger.LogExtractionError(contentMedia.ContentLink, response?.Error?.Message);
                    }
                }
            }
        }
    }

    internal static partial class BlobCachingMediaExtractorLoggerExtensions
    {
        /// <summary>
        /// Logged at Information level, not as a warning or error.
        /// </summary>
        [LoggerMessage(Message = "Extraction failed for content: {contentLink}. Response message: {errorMessage}", Level = LogLevel.Information)]
        public static partial void LogExtractionError(this ILogger<BlobCachingMediaExtractor> logger, ContentReference contentLink, string errorMessage);
    }

    internal static class BlobExtensions
    {
        /// <summary>
        /// Other storage failures propagate to the caller; only a 404 becomes false.
        /// </summary>
        internal static async Task<bool> ExistAsync(this Blob blob)
        {
            try
            {
                var fileInfo = await blob.AsFileInfoAsync();
                return fileInfo.Exists;
            }
            catch (RequestFailedException requestFailedException) when (requestFailedException.Status is 404)
            {
            }

            return false;
        }
    }
}
