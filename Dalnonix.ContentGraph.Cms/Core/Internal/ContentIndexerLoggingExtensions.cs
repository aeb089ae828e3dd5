/*
 * Defines the indexer's log entries as ILogger extension methods whose bodies the LoggerMessage
 * source generator writes, so callers log through fixed, typed templates. The entries cover
 * indexing batches, content hash lookups, sending to the _stream and _doc endpoints, deletes by
 * item or by path, and text extraction from media. Each attribute ties a method to its own
 * EventId, its level and a message template. Placeholders in the template bind to method
 * parameters by name. A System.Exception parameter is not a placeholder and is attached to the
 * entry as its exception instead.
 */
using EPiServer.Core;

using Microsoft.Extensions.Logging;

using Dalnonix.ContentGraph.Cms.Models.Internal;

using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    internal static partial class ContentIndexerLoggingExtensions
    {
        /// <summary>
        /// Both the count and the references are passed in, so the caller must keep them
        /// consistent. An enumerable argument is rendered as a comma-separated list of its items'
        /// string forms.
        /// </summary>
        [LoggerMessage(
            EventId = 1987285782,
            EventName = nameof(LogIndexingContent),
            Level = LogLevel.Information,
            Message = "Indexing {ContentCount} content: {ContentReferences}")]
        public static partial void LogIndexingContent(
            this ILogger logger,
            int contentCount,
            IEnumerable<ContentReference> contentReferences);

        /// <summary>
        /// Logged at Error but takes no exception, so this entry records only which content ids
        /// failed. Any exception detail has to come from another entry such as
        /// LogBuildIndexOperationException.
        /// </summary>
        [LoggerMessage(
            EventId = 1551955840,
            EventName = nameof(LogBuildIndexOperationError),
            Level = LogLevel.Error,
            Message = "Error when building index operation for contentIds: {ContentIds}")]
        public static partial void LogBuildIndexOperationError(
            this ILogger logger,
            IEnumerable<string> contentIds);

        /// <summary>
        /// The text tells readers that the whole batch is indexed after this failure. Logging this
        /// entry does nothing to make that happen, so the caller must actually fall back to
        /// indexing everything.
        /// </summary>
        [LoggerMessage(
            EventId = 1966990187,
            EventName = nameof(LogFailedToGetHashes),
            Level = LogLevel.Warning,
            Message = "Failed to get hashes from graph API: {ErrorMessage} - Indexing all contents in the batch for safety.")]
        public static partial void LogFailedToGetHashes(
            this ILogger logger,
            string errorMessage);

        /// <summary>
        /// Logged once per call, so skipping many unchanged items writes many Information entries
        /// rather than one summary.
        /// </summary>
        [LoggerMessage(
            EventId = 861762905,
            EventName = nameof(LogContentNotChanged),
            Level = LogLevel.Information,
            Message = "Content {ContentId} has not been changed and was skipped for indexing to _stream endpoint")]
        public static partial void LogContentNotChanged(
            this ILogger logger,
            string contentId);

        /// <summary>
        /// The exception is attached to the entry, and its message is also passed separately so it
        /// appears in the rendered text. The caller supplies that message, typically
        /// exception.Message.
        /// </summary>
        [LoggerMessage(
            EventId = 1583607041,
            EventName = nameof(LogBuildIndexOperationException),
            Level = LogLevel.Error,
            Message = "Error when building index operation for contentId: {ContentLink}. Exception: {ExceptionMessage}")]
        public static partial void LogBuildIndexOperationException(
            this ILogger logger,
            System.Exception exception,
            ContentReference contentLink,
            string exceptionMessage);

        /// <summary>
        /// The journal id is written as given, so an empty or null value still produces an entry.
        /// </summary>
        [LoggerMessage(
            EventId = 905753859,
            EventName = nameof(LogIndexToStreamSuccess),
            Level = LogLevel.Information,
            Message = "Index content: {IndexIds} successfully to _stream endpoint!. JournalId: {JournalId}")]
        public static partial void LogIndexToStreamSuccess(
            this ILogger logger,
            IEnumerable<string> indexIds,
            string journalId);

        /// <summary>
        /// The template has no placeholders, so the attached exception is the only detail that
        /// varies between entries.
        /// </summary>
        [LoggerMessage(
            EventId = 1950888213,
            EventName = nameof(LogEventHubCancelled),
            Level = LogLevel.Error,
            Message = "Sending through EventHub failed - operation cancelled")]
        public static partial void LogEventHubCancelled(
            this ILogger logger,
            System.Exception exception);

        /// <summary>
        /// Pairs the exception with the ids that did not get through, so one entry shows both the
        /// cause and what to resend.
        /// </summary>
        [LoggerMessage(
            EventId = 76339011,
            EventName = nameof(LogEventHubFailed),
            Level = LogLevel.Error,
            Message = "Sending through EventHub failed - Failed Ids: {FailedIds}")]
        public static partial void LogEventHubFailed(
            this ILogger logger,
            System.Exception exception,
            IEnumerable<string> failedIds);

        /// <summary>
        /// Unlike LogIndexToStreamSuccess, this success entry carries no journal id.
        /// </summary>
        [LoggerMessage(
            EventId = 848962007,
            EventName = nameof(LogIndexToDocSuccess),
            Level = LogLevel.Information,
            Message = "Index content: {IndexIds} successfully to _doc endpoint!")]
        public static partial void LogIndexToDocSuccess(
            this ILogger logger,
            IEnumerable<string> indexIds);

        /// <summary>
        /// Same shape as LogEventHubFailed, but it uses its own EventId so failures of the direct
        /// search engine path can be told apart from EventHub failures.
        /// </summary>
        [LoggerMessage(
            EventId = 1720837327,
            EventName = nameof(LogSendToSearchEngineFailed),
            Level = LogLevel.Error,
            Message = "Sending directly to SearchEngine failed - Failed Ids: {FailedIds}")]
        public static partial void LogSendToSearchEngineFailed(
            this ILogger logger,
            System.Exception exception,
            IEnumerable<string> failedIds);

        /// <summary>
        /// DeleteItemModel values are rendered through their string form, so what appears in the
        /// text depends on how that type formats itself.
        /// </summary>
        [LoggerMessage(
            EventId = 786415231,
            EventName = nameof(LogDeletingContents),
            Level = LogLevel.Information,
            Message = "Deleting contents: {DeleteItems}")]
        public static partial void LogDeletingContents(
            this ILogger logger,
            IEnumerable<DeleteItemModel> deleteItems);

        /// <summary>
        /// Success counterpart of LogDeletingContents and carries the returned journal id.
        /// </summary>
        [LoggerMessage(
            EventId = 898042153,
            EventName = nameof(LogDeleteContentsSuccess),
            Level = LogLevel.Information,
            Message = "Successfully deleted contents: {DeleteItems}. JournalId: {JournalId}")]
        public static partial void LogDeleteContentsSuccess(
            this ILogger logger,
            IEnumerable<DeleteItemModel> deleteItems,
            string journalId);

        /// <summary>
        /// The template text is identical to LogDeleteContentsByPathFailed. Only the EventId and
        /// EventName show whether the failed delete was by item or by path.
        /// </summary>
        [LoggerMessage(
            EventId = 621603055,
            EventName = nameof(LogDeleteContentsFailed),
            Level = LogLevel.Warning,
            Message = "Failed to delete contents: {DeleteItems}. Response: {Response}")]
        public static partial void LogDeleteContentsFailed(
            this ILogger logger,
            IEnumerable<DeleteItemModel> deleteItems,
            string response);

        /// <summary>
        /// Error-level form for a thrown exception, whereas LogDeleteContentsFailed is a Warning
        /// that carries the response text.
        /// </summary>
        [LoggerMessage(
            EventId = 814142675,
            EventName = nameof(LogDeleteContentsException),
            Level = LogLevel.Error,
            Message = "Failed to delete contents: {DeleteItems}")]
        public static partial void LogDeleteContentsException(
            this ILogger logger,
            System.Exception exception,
            IEnumerable<DeleteItemModel> deleteItems);

        /// <summary>
        /// Path-based counterpart of LogDeletingContents, using DeleteByPathModel items.
        /// </summary>
        [LoggerMessage(
            EventId = 1119082350,
            EventName = nameof(LogDeletingContentsByPaths),
            Level = LogLevel.Information,
            Message = "Deleting contents by paths: {DeleteItems}")]
        public static partial void LogDeletingContentsByPaths(
            this ILogger logger,
            IEnumerable<DeleteByPathModel> deleteItems);

        /// <summary>
        /// Mirrors LogDeleteContentsSuccess for deletes by path.
        /// </summary>
        [LoggerMessage(
            EventId = 737733476,
            EventName = nameof(LogDeleteByPathsSuccess),
            Level = LogLevel.Information,
            Message = "Successfully deleted contents by paths: {DeleteItems}. JournalId: {JournalId}")]
        public static partial void LogDeleteByPathsSuccess(
            this ILogger logger,
            IEnumerable<DeleteByPathModel> deleteItems,
            string journalId);

        /// <summary>
        /// The message omits the words "by paths", so searches for that phrase miss this entry.
        /// Filter on the EventId or EventName instead.
        /// </summary>
        [LoggerMessage(
            EventId = 1015061293,
            EventName = nameof(LogDeleteContentsByPathFailed),
            Level = LogLevel.Warning,
            Message = "Failed to delete contents: {DeleteItems}. Response: {Response}")]
        public static partial void LogDeleteContentsByPathFailed(
            this ILogger logger,
            IEnumerable<DeleteByPathModel> deleteItems,
            string response);

        /// <summary>
        /// Exception form of the path delete failure. Unlike LogDeleteContentsByPathFailed, its
        /// text does say "by paths".
        /// </summary>
        [LoggerMessage(
            EventId = 575001102,
            EventName = nameof(LogDeleteByPathsException),
            Level = LogLevel.Error,
            Message = "Failed to delete contents by paths: {DeleteItems}")]
        public static partial void LogDeleteByPathsException(
            this ILogger logger,
            System.Exception exception,
            IEnumerable<DeleteByPathModel> deleteItems);

        /// <summary>
        /// Marks the start of extraction for one media item. LogExtractionSkippedDueToSize and
        /// LogExtractionError record the outcomes that are not normal.
        /// </summary>
        [LoggerMessage(
            EventId = 782009137,
            EventName = nameof(LogStartExtractingText),
            Level = LogLevel.Information,
            Message = "Start extracting text from media data {ContentLink}.")]
        public static partial void LogStartExtractingText(
            this ILogger logger,
            ContentReference contentLink);

        /// <summary>
        /// The limit is a long and is written as raw bytes, so a limit of 10485760 appears as that
        /// number rather than as 10 MB.
        /// </summary>
        [LoggerMessage(
            EventId = 1020145950,
            EventName = nameof(LogExtractionSkippedDueToSize),
            Level = LogLevel.Warning,
            Message = "Extracting text from media data {ContentLink} skipped due to being larger than {MaxSizeBytes} bytes.")]
        public static partial void LogExtractionSkippedDueToSize(
            this ILogger logger,
            ContentReference contentLink,
            long maxSizeBytes);

        /// <summary>
        /// Takes the error message as a string and no exception, so no stack trace is attached and
        /// the entry stays at Warning.
        /// </summary>
        [LoggerMessage(
            EventId = 621450674,
            EventName = nameof(LogExtractionError),
            Level = LogLevel.Warning,
            Message = "An error occurred while extracting text from media data {ContentLink}. {ErrorMessage}")]
        public static partial void LogExtractionError(
            this ILogger logger,
            ContentReference contentLink,
            string errorMessage);
    }
}
