/*
 * Declares the indexing service's log events as partial extension methods, whose bodies the
 * LoggerMessage source generator writes, so each message template is parsed once rather than on
 * every call. The events cover the service's start and stop, worker creation and scale-down, the
 * channel consumer's start, cancellation, error and completion, and each operation type being
 * processed. Every method extends ILogger<IHostedService>, so the events are logged under that
 * interface's category name and can only be called on a logger of that exact type.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalnonix.ContentGraph.Cms.NetCore.EventIndexing.Worker
{
    internal static partial class BaseEventIndexerHostedServiceLoggerExtensions
    {
        /// <summary>
        /// The generator binds each template placeholder to the method parameter of the same name,
        /// so parallelWorkers fills {parallelWorkers}.
        /// </summary>
        [LoggerMessage(Message = "EventIndexer hosted service is starting with max {parallelWorkers} worker(s)", Level = LogLevel.Information)]
        public static partial void HostedServiceStarting(
            this ILogger<IHostedService> logger,
            int parallelWorkers);

        /// <summary>
        /// With workerIndex 3, activeWorkers 3 and maxWorkers 8, the message reads "Created worker
        /// #3. Active workers: 3/8".
        /// </summary>
        [LoggerMessage(Message = "Created worker #{workerIndex}. Active workers: {activeWorkers}/{maxWorkers}", Level = LogLevel.Debug)]
        public static partial void WorkerCreated(
            this ILogger<IHostedService> logger,
            int workerIndex,
            int activeWorkers,
            int maxWorkers);

        [LoggerMessage(Message = "EventIndexer hosted service is stopping", Level = LogLevel.Information)]
        public static partial void HostedServiceStopping(
            this ILogger<IHostedService> logger);

        [LoggerMessage(Message = "EventIndexer hosted service has stopped", Level = LogLevel.Information)]
        public static partial void HostedServiceStopped(
            this ILogger<IHostedService> logger);

        [LoggerMessage(Message = "EventIndexer channel consumer started", Level = LogLevel.Debug)]
        public static partial void ChannelConsumerStarted(
            this ILogger<IHostedService> logger);

        /// <summary>
        /// The Exception parameter has no placeholder, so the generator attaches it to the entry as
        /// its exception and the stack trace stays out of the message text.
        /// </summary>
        [LoggerMessage(Message = "Error processing event indexing operation: {operationType}", Level = LogLevel.Error)]
        public static partial void ErrorProcessingOperation(
            this ILogger<IHostedService> logger,
            string operationType,
            Exception exception);

        [LoggerMessage(Message = "EventIndexer channel consumer cancelled", Level = LogLevel.Information)]
        public static partial void ChannelConsumerCancelled(
            this ILogger<IHostedService> logger);

        [LoggerMessage(Message = "EventIndexer channel consumer encountered an error", Level = LogLevel.Error)]
        public static partial void ChannelConsumerError(
            this ILogger<IHostedService> logger,
            Exception exception);

        [LoggerMessage(Message = "EventIndexer channel consumer completed", Level = LogLevel.Information)]
        public static partial void ChannelConsumerCompleted(
            this ILogger<IHostedService> logger);

        /// <summary>
        /// The id is logged as text exactly as passed in.
        /// </summary>
        [LoggerMessage(Message = "Processing content deleting for {contentId}", Level = LogLevel.Debug)]
        public static partial void ProcessingContentDeleting(
            this ILogger<IHostedService> logger,
            string contentId);

        [LoggerMessage(Message = "Processing SiteDefinitionsIndexing", Level = LogLevel.Debug)]
        public static partial void ProcessingSiteDefinitionsIndexing(
            this ILogger<IHostedService> logger);

        [LoggerMessage(Message = "Processing site definition deleting for {siteId}", Level = LogLevel.Debug)]
        public static partial void ProcessingSiteDefinitionDeleting(
            this ILogger<IHostedService> logger,
            string siteId);

        [LoggerMessage(Message = "Processing content types indexing", Level = LogLevel.Debug)]
        public static partial void ProcessingContentTypesIndexing(
            this ILogger<IHostedService> logger);

        /// <summary>
        /// Logged at Warning rather than Error, with the unmatched operation type's name in the
        /// message.
        /// </summary>
        [LoggerMessage(Message = "Unknown event indexing operation type: {operationType}", Level = LogLevel.Warning)]
        public static partial void UnknownOperationType(
            this ILogger<IHostedService> logger,
            string operationType);

        /// <summary>
        /// SkipEnabledCheck removes the generated IsEnabled(Debug) test, so every call reaches
        /// logger.Log and the providers do the filtering; a frequent caller can test IsEnabled
        /// itself first to skip that work.
        /// </summary>
        [LoggerMessage(
            Message = "Worker {workerId} scaling down. Active workers: {activeWorkers}, Min workers: {minWorkers}, Queue size: {queueSize}, Scale-down threshold: {threshold}",
            Level = LogLevel.Debug,
            SkipEnabledCheck = true)]
        public static partial void WorkerScalingDown(
            this ILogger<IHostedService> logger,
            int workerId,
            int activeWorkers,
            int minWorkers,
            int queueSize,
            int threshold);
    }
}
