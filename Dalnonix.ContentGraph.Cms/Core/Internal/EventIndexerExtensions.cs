/*
 * Declares source-generated logging methods for EventIndexingInitialization. They log a debug
 * entry when a content event fires, errors with or without an exception, and a warning when direct
 * indexing to the search engine fails and queued indexing is used instead.
 */
using EPiServer.Core;

using Microsoft.Extensions.Logging;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

internal static partial class EventIndexerExtensions
{
    [LoggerMessage(
      Level = LogLevel.Debug,
      Message = "'{eventName}' fired for content '{contentLink}'")]
    public static partial void EventTriggered(this ILogger<EventIndexingInitialization> logger, string eventName, ContentReference contentLink);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "{message}")]
    public static partial void SyncFailure(this ILogger<EventIndexingInitialization> logger, string message, Exception exception);

    /// <summary>
    /// Unlike SyncFailure, this takes no exception, for errors known only by a message.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "{message}")]
    public static partial void ServiceError(this ILogger<EventIndexingInitialization> logger, string message);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Content '{contentLink}' failed to index directly to the search engine. Queueing non-blocking indexing.")]
    public static partial void DirectIndexingFailed(this ILogger<EventIndexingInitialization> logger, ContentReference contentLink, Exception exception);
}
