/*
 * Runs a full synchronization of content types and content to the graph index as a scheduled job
 * that can be stopped. ExecuteAsync puts a fresh synchronization context in the shared accessor
 * and notes the newest activity from before the run. It then runs three steps in order: content
 * type indexing, content indexing, and collecting result journals through the base class's
 * GetIndexingJobResult. While these run, a timer pushes the running step's status to the
 * scheduler. On success the noted activity id is stored for later runs, and on an error or
 * cancellation the partial batch results are sent before the context is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.Services.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Job.Internal
{
    /// <summary>
    /// Registered with the scheduler to run every hour by default; the base constructor owns the
    /// cancellation source that Stop trips.
    /// </summary>
    [ServiceConfiguration]
    [ScheduledPlugIn(
        DisplayName = "Dalnonix Graph Full Synchronization",
        IntervalLength = 1,
        IntervalType = ScheduledIntervalType.Hours)]
    internal sealed class ContentIndexingJob : ContentIndexingJobBase
    {
        private readonly IContentIndexingJobService _indexingJobService;
        private readonly DeltaSynchronizationJobStore _stateStore;
        private readonly IActivityQueryService _activityQueryService;
        private readonly IContentTypeIndexer _contentTypeIndexer;
        private readonly QueryOptions _queryOptions;
        private readonly IGraphSynchronizationContextAccessor _graphSynchronizationContextAccessor;
        /// <summary>
        /// Client for the remote index, used here only to ask whether the "default" source already
        /// exists.
        /// </summary>
        private readonly IClient _client;
        private readonly ILogger<ContentIndexingJob> _logger;

        public ContentIndexingJob(
            IContentTypeIndexer contentTypeIndexer,
            IContentIndexingJobService indexingJobService,
            DeltaSynchronizationJobStore stateStore,
            IActivityQueryService activityQueryService,
            IClient client,
            IOptions<QueryOptions> queryOptions,
            IGraphSynchronizationContextAccessor graphSynchronizationContextAccessor,
            ILogger<ContentIndexingJob> logger)
            : base(indexingJobService, graphSynchronizationContextAccessor, queryOptions)
        {
            _contentTypeIndexer = contentTypeIndexer;
            _indexingJobService = indexingJobService;
            _stateStore = stateStore;
            _activityQueryService = activityQueryService;
            _client = client;
            _queryOptions = queryOptions.Value;
            _graphSynchronizationContextAccessor = graphSynchronizationContextAccessor;
            _logger = logger;
            IsStoppable = true;
        }

        public override string Execute() => ExecuteAsync().GetAwaiter().GetResult();

        protected override async Task<string> ExecuteAsync()
        {
            // Each run gets its own context bound to the job's token; its IndexingJobId and
            // StartTime key the log scope, the activity query and the stored state.
            var context = new FullIndexingGraphSynchronizationContext(CancellationTokenSource.Token);

            using (_logger.BeginScope(new Dictionary<string, object>
            {
                ["IndexingJob"] = context.IndexingJobId,
                ["IndexingScope"] = "FullIndexing"
            }))
            {
                try
                {
                    // Stored in the shared accessor so the services called below and
                    // SendIndexingJobResultOnErrorAsync read this same context; Dispose in the
                    // finally block sets it back to null.
                    _graphSynchronizationContextAccessor.Context = context;

                    try
                    {
                        // When the source is missing, hash checks are switched off for this run;
                        // if the check itself throws, hash checks stay on and the run continues.
                        var exists = await _client.CheckExistingSourceAsync("default", CancellationTokenSource.Token).ConfigureAwait(false);
                        if (!exists)
                        {
                            context.SkipHashCheck = true;
                            _logger.LogInformation("Source does not exist. Skipping hash checks for full sync.");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to check source existence. Proceeding with hash checks enabled for safety.");
                    }

                    // Takes the single newest activity created before StartTime, read before
                    // indexing starts, so activities logged during the run fall after the saved id
                    // and are left for the next incremental run.
                    var lastProcessedActivities = await _activityQueryService.ListActivitiesAsync(new ActivityQuery()
                    {
                        MaxResults = 1,
                        CreatedBefore = context.StartTime,
                        Order = ActivityOrder.Descending,
                    }).ConfigureAwait(false);

                    // Null when the log holds no activity before the start, in which case no state
                    // is saved at all.
                    long? lastProcessedActivityId = lastProcessedActivities.FirstOrDefault()?.ID;

                    var interval = _queryOptions.ScheduleJob.JobStatusReportInterval;
                    // Fires every JobStatusReportInterval after the first interval, with the
                    // context as state; the using declaration stops it when the try block exits by
                    // any path.
                    using var _ = new Timer(ReportStatus, context, interval, interval);
                    // Each StartStep is followed by an immediate status report, so the scheduler
                    // shows the new step without waiting for the timer.
                    context.StartStep<ContentTypeSynchronizationStep>();
                    OnStatusChanged(context.GetRunningStepStatus());
                    await _contentTypeIndexer.IndexAsync(CancellationTokenSource.Token).ConfigureAwait(false);
                    context.StartStep<ContentSynchronizationStep>();
                    OnStatusChanged(context.GetRunningStepStatus());
                    var contentIndexingResults = await _indexingJobService.Start(CancellationTokenSource.Token).ConfigureAwait(false);
                    context.StartStep<CollectingContentJournalsStep>();
                    OnStatusChanged(context.GetRunningStepStatus());
                    var resultResponse = await GetIndexingJobResult(context.IndexingJobId, contentIndexingResults, context, CancellationTokenSource.Token).ConfigureAwait(false);
                    // The id is stored only after a Success journal result, so a failed run leaves
                    // the previously stored position unchanged.
                    if (resultResponse.Result == Result.Success && lastProcessedActivityId.HasValue)
                    {
                        _stateStore.SaveLastProcessedActivityId(lastProcessedActivityId.Value, context.StartTime);
                    }

                    // A step can end Failed without an exception, for example when
                    // GetIndexingJobResult finishes the journal step as Failed; the whole context
                    // is then marked failed before the summary is built.
                    if (context.Steps.Any(s => s is { Status: GraphSynchronizationStepStatus.Failed }))
                    {
                        context.Fail();
                    }

                    return context.GetSummary();
                }
                catch (OperationCanceledException canceledException) when (canceledException.CancellationToken.Equals(CancellationTokenSource.Token))
                {
                    // Only cancellation from this job's own token lands here; an
                    // OperationCanceledException from another token falls to the general handler
                    // and is rethrown. Partial batch results are sent before the context is marked
                    // canceled.
                    await SendIndexingJobResultOnErrorAsync().ConfigureAwait(false);
                    context.Cancel();
                    // Falls back to fixed text when the context gives no summary.
                    return context.GetSummary() ?? "Dalnonix Graph content synchronization job run has been canceled!";
                }
                catch (Exception ex)
                {
                    await SendIndexingJobResultOnErrorAsync().ConfigureAwait(false);
                    context.Fail(ex);
                    // Rethrown after the context is marked failed, so the scheduler records the
                    // run as failed.
                    throw;
                }
                finally
                {
                    // Disposes the token source and clears the shared context whether the run
                    // succeeded, was canceled or failed.
                    Dispose();
                }
            }
        }
    }
}
