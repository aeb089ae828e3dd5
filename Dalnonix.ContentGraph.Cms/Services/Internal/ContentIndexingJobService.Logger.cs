namespace Dalnonix.ContentGraph.Cms.Services.Internal;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;


#nullable disable
/// <summary>
/// Defines extension method for ILogger.
/// </summary>
internal static partial class ContentIndexingJobServiceExtensions
{
    /// <summary>
    /// Formats and writes a log message at 'Information' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    [LoggerMessage(
        EventId = 2019027787,
        EventName = "StartSynchronization",
        Level = LogLevel.Information,
        Message = "Start content indexing."
    )]
    public static partial void StartSynchronization(
        this ILogger<ContentIndexingJobService> logger
    );

    /// <summary>
    /// Formats and writes a log message at 'Information' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    [LoggerMessage(
        EventId = 1609319263,
        EventName = "FinishedSynchronization",
        Level = LogLevel.Information,
        Message = "Finished content indexing."
    )]
    public static partial void FinishedSynchronization(
        this ILogger<ContentIndexingJobService> logger
    );

    /// <summary>
    /// Formats and writes a log message at 'Warning' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    [LoggerMessage(
        EventId = 1627309586,
        EventName = "CanceledSynchronization",
        Level = LogLevel.Warning,
        Message = "Content indexing was canceled."
    )]
    public static partial void CanceledSynchronization(
        this ILogger<ContentIndexingJobService> logger
    );

    /// <summary>
    /// Formats and writes a log message at 'Error' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    /// <param name="exception">The exception to log.</param>
    [LoggerMessage(
        EventId = 1068895869,
        EventName = "SynchronizationError",
        Level = LogLevel.Error,
        Message = "An error occured during content indexing."
    )]
    public static partial void SynchronizationError(
        this ILogger<ContentIndexingJobService> logger,
        Exception exception
    );

    /// <summary>
    /// Formats and writes a log message at 'Error' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    /// <param name="jobId">The <see cref="string" /> to format.</param>
    /// <param name="retry">The <see cref="int" /> to format.</param>
    /// <param name="numberOfRetry">The <see cref="int" /> to format.</param>
    [LoggerMessage(
        EventId = 250709882,
        EventName = "GetStatusFailedWithRetry",
        Level = LogLevel.Error,
        Message = "Failed to get the current status for indexing job id '{jobId}' with retry {retry} of {numberOfRetry}."
    )]
    public static partial void GetStatusFailedWithRetry(
        this ILogger<ContentIndexingJobService> logger,
        string jobId,
        int retry,
        int numberOfRetry
    );

    /// <summary>
    /// Formats and writes a log message at 'Error' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    /// <param name="jobId">The <see cref="string" /> to format.</param>
    /// <param name="message">The <see cref="string" /> to format.</param>
    [LoggerMessage(
        EventId = 286842624,
        EventName = "GetStatusFailed",
        Level = LogLevel.Error,
        Message = "Failed to get the current status for indexing job id '{jobId}'. {message}"
    )]
    public static partial void GetStatusFailed(
        this ILogger<ContentIndexingJobService> logger,
        string jobId,
        string message
    );

    /// <summary>
    /// Formats and writes a log message at 'Information' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    /// <param name="jobId">The <see cref="string" /> to format.</param>
    [LoggerMessage(
        EventId = 1444431026,
        EventName = "NewScheduledJobId",
        Level = LogLevel.Information,
        Message = "Generated new schedule job ID '{jobId}'."
    )]
    public static partial void NewScheduledJobId(
        this ILogger<ContentIndexingJobService> logger,
        string jobId
    );

    /// <summary>
    /// Formats and writes a log message at 'Error' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    /// <param name="failingJournals">The <see cref="IEnumerable{String}" /> to format.</param>
    /// <param name="totalJournals">The <see cref="int" /> to format.</param>
    /// <param name="succeededJournals">The <see cref="int" /> to format.</param>
    /// <param name="failedJournals">The <see cref="int" /> to format.</param>
    /// <param name="queuedJournals">The <see cref="int" /> to format.</param>
    [LoggerMessage(
        EventId = 1017208787,
        EventName = "FailingJournals",
        Level = LogLevel.Error,
        Message = "There were some issues during content synchronization. Failing journals: {failingJournals}. Total journal count: {totalJournals}. Succeeded journal count: {succeededJournals}. Failed journal count: {failedJournals}. Queued journal count: {queuedJournals}."
    )]
    public static partial void FailingJournals(
        this ILogger<ContentIndexingJobService> logger,
        IEnumerable<string> failingJournals,
        int totalJournals,
        int succeededJournals,
        int failedJournals,
        int queuedJournals
    );

    /// <summary>
    /// Formats and writes a log message at 'Error' log level.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{ContentIndexingJobService}" /> to write to.</param>
    /// <param name="indexingJobId">The <see cref="string" /> to format.</param>
    /// <param name="journalIds">The <see cref="string" /> to format.</param>
    /// <param name="jsonResult">The <see cref="string" /> to format.</param>
    [LoggerMessage(
        EventId = 588777162,
        EventName = "FailedSendingJournals",
        Level = LogLevel.Error,
        Message = "An exception occurred while sending indexingJobId ({indexingJobId}) to journal with journalIds: {journalIds}. {jsonResult}"
    )]
    public static partial void FailedSendingJournals(
        this ILogger<ContentIndexingJobService> logger,
        string indexingJobId,
        string journalIds,
        string jsonResult
    );
}
#nullable restore
