/*
 * Declares logging methods for each stage of a content type indexing run: start, finish, the batch
 * of types being updated, disabled, canceled, nothing to index, and failure. Each is an extension
 * on the indexer's logger whose body the LoggerMessage source generator fills in. Routine stages
 * log at Information, cancellation and an empty run at Warning, and failure at Error.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

internal static partial class ContentTypeIndexerExtensions
{
    [LoggerMessage(
        EventId = 2019027787,
        Level = LogLevel.Information,
        Message = "Start indexing content types.")]
    public static partial void StartSynchronization(this ILogger<ContentTypeIndexer> logger);

    [LoggerMessage(
        EventId = 1609319263,
        Level = LogLevel.Information,
        Message = "Finished indexing content types.")]
    public static partial void FinishedSynchronization(this ILogger<ContentTypeIndexer> logger);

    /// <summary>
    /// The nullable sequence fills the {contentTypes} placeholder, so one entry lists the whole
    /// batch being updated rather than one entry per type.
    /// </summary>
    [LoggerMessage(
        EventId = 485789422,
        Level = LogLevel.Information,
        Message = "Updating content types: {contentTypes}.")]
    public static partial void ContentTypesUpdate(this ILogger<ContentTypeIndexer> logger, IEnumerable<string>? contentTypes);

    [LoggerMessage(
        EventId = 227208433,
        Level = LogLevel.Information,
        Message = "Content types indexing is disabled.")]
    public static partial void SynchronizationIsDisabled(this ILogger<ContentTypeIndexer> logger);

    [LoggerMessage(
        EventId = 1627309586,
        Level = LogLevel.Warning,
        Message = "Content types indexing was canceled.")]
    public static partial void CanceledSynchronization(this ILogger<ContentTypeIndexer> logger);

    [LoggerMessage(
        EventId = 1373776671,
        Level = LogLevel.Warning,
        Message = "No content types to index.")]
    public static partial void NoContentTypesToSynchronize(this ILogger<ContentTypeIndexer> logger);

    /// <summary>
    /// The message has no {exception} placeholder, so the generator attaches the Exception
    /// parameter as the entry's exception, with its stack trace, instead of writing it into the
    /// text.
    /// </summary>
    [LoggerMessage(
        EventId = 1068895869,
        Level = LogLevel.Error,
        Message = "An error occured during content type indexing.")]
    public static partial void SynchronizationError(this ILogger<ContentTypeIndexer> logger, Exception exception);
}
