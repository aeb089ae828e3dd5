/*
 * Pushes content edits and deletions made since the last recorded point to the graph service, as a
 * stoppable scheduled job. ExecuteAsync loads the stored activity id and start time. If neither
 * this job nor the full synchronization job has ever run, it hands off to the full job. Otherwise
 * it extracts activities from a bounded time window. It then runs the content type, content,
 * deletion and journal steps in order through one context, which is published on the accessor and
 * reported by a timer, and it saves progress to the store afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.Services.Internal;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Job.Internal
{
    /// <summary>
    /// Registers the job to run every 60 minutes, enabled by default.
    /// </summary>
    [ScheduledPlugIn(
        DisplayName = "Dalnonix Graph Delta Synchronization",
        DefaultEnabled = true,
        IntervalLength = 60,
        IntervalType = ScheduledIntervalType.Minutes,
        GUID = "E652F3BD-F550-40E8-8743-2C39CDA651DA")]
    [ServiceConfiguration]
    internal sealed class DeltaSynchronizationJob : ContentIndexingJobBase
    {
        private readonly DeltaSynchronizationJobService _deltaSynchronizationJobService;
        private readonly DeltaSynchronizationJobStore _store;
        private readonly IScheduledJobRepository _scheduledJobRepository;
        private readonly IGraphSynchronizationContextAccessor _graphSynchronizationContextAccessor;
        private readonly ILogger<DeltaSynchronizationJob> _logger;
        private readonly QueryOptions _queryOptions;
        private readonly IContentTypeIndexer _contentTypeIndexer;

        public DeltaSynchronizationJob(
            IContentIndexingJobService contentIndexingJobService,
            DeltaSynchronizationJobService deltaSynchronizationJobService,
            DeltaSynchronizationJobStore store,
            IScheduledJobRepository scheduledJobRepository,
            IContentTypeIndexer contentTypeIndexer,
            IGraphSynchronizationContextAccessor graphSynchronizationContextAccessor,
            IOptions<QueryOptions> queryOptions,
            ILogger<DeltaSynchronizationJob> logger)
            : base(contentIndexingJobService, graphSynchronizationContextAccessor,  queryOptions)
        {
            // Lets the job be stopped. Stopping cancels CancellationTokenSource.Token, which every
            // step receives and which the first catch block matches.
            IsStoppable = true;
            _deltaSynchronizationJobService = deltaSynchronizationJobService;
            _store = store;
            _scheduledJobRepository = scheduledJobRepository;
            _graphSynchronizationContextAccessor = graphSynchronizationContextAccessor;
            _logger = logger;
            _contentTypeIndexer = contentTypeIndexer;
            _queryOptions = queryOptions.Value;
        }

        public override string Execute()
        {
            // Synchronous entry point for the scheduler; it blocks until the async run finishes.
            return ExecuteAsync().GetAwaiter().GetResult();
        }

        protected override async Task<string> ExecuteAsync()
        {
            // Finds the full synchronization job by type-name suffix, and throws if it is not
            // registered.
            var startJob = GetJob("ContentIndexingJob") ?? throw new InvalidOperationException("Could not load 'Dalnonix Graph Full Synchronization' job.");

            var (startActivityId, startTime) = _store.LoadState();

            // A zero activity id plus MinValue times on both jobs means nothing has ever been
            // synchronized, so a delta run would have no baseline.
            if (startActivityId == 0 && startTime == DateTime.MinValue && startJob.LastExecution == DateTime.MinValue)
            {
                if (!startJob.IsRunning)
                {
                    // Setting the next execution an hour in the past makes the full job overdue so
                    // it runs soon; this is skipped when it is already running.
                    startJob.NextExecution = DateTime.Now.AddHours(-1);
                    _scheduledJobRepository.Save(startJob);
                }
                return "Canceled. Waiting for 'Dalnonix Graph Full Synchronization' job to finish.";
            }

            // With no stored start time, the full job's last execution becomes the baseline.
            if (startTime == DateTime.MinValue)
            {
                startTime = startJob.LastExecution;
            }

            var now = DateTime.UtcNow;

            var oldestTime = _queryOptions.DeltaSyncActivitiesMaxAge;
            // Caps the lookback at DeltaSyncActivitiesMaxAge. With a 7-day max age and a
            // 10-day-old start, since is now minus 7 days; with a 2-day-old start, since stays
            // startTime.
            var since = (now - startTime > oldestTime) ? now - oldestTime : startTime;

            var activities = await _deltaSynchronizationJobService.ExtractActivities(startActivityId, since, now);
            // Exits early when both the modified and deleted lists are empty, even if content
            // types changed.
            if (activities?.ModifiedContentActions?.Count == 0 && activities.DeletedContentActions?.Count == 0)
            {
                return "Dalnonix Graph delta synchronization job run completed!<br/>Nothing to synchronize.";
            }

            // Carries the change counts, run time and cancellation token shared by all steps.
            var context = new DeltaIndexingGraphSynchronizationContext(
                                    activities.ContentTypeDeleted,
                                    activities.ChangedContentTypes.Count,
                                    activities.ModifiedContentActions.Count,
                                    activities.DeletedContentActions.Count,
                                    now,
                                    CancellationTokenSource.Token);

            // Publishing the context lets other services and the catch blocks below fetch it with
            // GetContext.
            _graphSynchronizationContextAccessor.Context = context;

            using (_logger.BeginScope(new Dictionary<string, object>
            {
                ["IndexingJob"] = context.IndexingJobId,
                ["IndexingScope"] = "DeltaIndexing"
            }))
            {
                var statusReportInterval = _queryOptions.ScheduleJob.JobStatusReportInterval;
                // Calls ReportStatus with the context every interval until the using block ends.
                using (new Timer(ReportStatus, context, statusReportInterval, statusReportInterval))
                {

                    try
                    {
                        // Each StartStep is followed by OnStatusChanged so the running step's
                        // status is published.
                        context.StartStep<ContentTypeSynchronizationStep>();
                        OnStatusChanged(context.GetRunningStepStatus());

                        // Content types are reindexed only when one was deleted or changed.
                        if (activities.ContentTypeDeleted || activities.ChangedContentTypes.Count > 0)
                        {
                            await _contentTypeIndexer.IndexAsync(CancellationTokenSource.Token);
                        }

                        context.StartStep<ContentSynchronizationStep>();
                        OnStatusChanged(context.GetRunningStepStatus());

                        // Returns the highest content-update activity id handled together with the
                        // per-request results.
                        var (lastContentUpdateActivityId, indexResults) = await _deltaSynchronizationJobService.Index(activities.ModifiedContentActions, CancellationTokenSource.Token);

                        context.StartStep<ContentDeletionStep>(false);
                        OnStatusChanged(context.GetRunningStepStatus());

                        var (lastDeletedActivityId, deleteResults) = await _deltaSynchronizationJobService.DeleteAsync(activities.DeletedContentActions, CancellationTokenSource.Token);

                        context.StartStep<CollectingContentJournalsStep>();
                        OnStatusChanged(context.GetRunningStepStatus());

                        // An Error result from the indexing job marks the run failed, but progress
                        // is still saved below.
                        var indexingJobStatus = await GetIndexingJobResult(context.IndexingJobId, indexResults, context, CancellationTokenSource.Token);

                        if (indexingJobStatus.Result == Result.Error)
                        {
                            context.Fail();
                        }
                        // If any indexing request errored, the deletion id is ignored. For
                        // example, update id 120 and deletion id 130 save 120 with an error and
                        // 130 without one.
                        var lastActivityId = indexResults.Any(IsErrorIndexingRequest<ValueResponse<StreamResponse>>) ? lastContentUpdateActivityId : Math.Max(lastContentUpdateActivityId, lastDeletedActivityId);
                        // Saving only ids not below the starting id keeps the stored position from
                        // moving backwards.
                        if (lastActivityId >= startActivityId)
                        {
                            _store.SaveLastProcessedActivityId(lastActivityId, context.StartTime);
                        }
                        // Any failed step fails the whole run, even when the indexing job result
                        // was not Error.
                        if(context.Steps.Any(s => s != null && s.Status == GraphSynchronizationStepStatus.Failed))
                        {
                            context.Fail();
                        }


                        return context.GetSummary();
                    }
                    catch (OperationCanceledException ex) when (ex.CancellationToken.Equals(CancellationTokenSource.Token))
                    {
                        await SendIndexingJobResultOnErrorAsync();

                        context = _graphSynchronizationContextAccessor.GetContext<DeltaIndexingGraphSynchronizationContext>();
                        context?.Cancel();

                        return context?.GetSummary() ?? "Dalnonix Graph delta synchronization job run has been canceled!";
                    }
                    catch (Exception ex)
                    {
                        await SendIndexingJobResultOnErrorAsync();

                        var stepContext = _graphSynchronizationContextAccessor.GetContext<DeltaIndexingGraphSynchronizationContext>();
                        stepContext?.Fail(ex);

                        throw;
                    }
                    finally
                    {
                        // Runs on success, cancellation and failure alike.
                        Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first scheduled job whose type name ends with jobName, ignoring case, or
        /// null if there is none.
        /// </summary>
        private ScheduledJob? GetJob(string jobName)
        {
            var jobs = _scheduledJobRepository.List();
            return jobs.FirstOrDefault(x => x.TypeName.EndsWith(jobName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
