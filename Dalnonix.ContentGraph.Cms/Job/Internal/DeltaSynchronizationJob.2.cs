/*
 * Runs as a scheduled job that pushes content changes from the activity log to Dalnonix Graph,
 * starting after the last processed activity ID kept in DeltaSynchronizationJobStore. On the first
 * run Execute seeds that checkpoint from the full ContentIndexingJob. It then extracts activities
 * after the checkpoint, deletes removed content, indexes modified content, and reports the
 * indexing result through IContentIndexingJobService. The checkpoint only moves forward and only
 * past work that got through, and Stop cancels the token that the delete and index calls observe.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.Logging;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.ContentGraph.Cms.Services.Internal;

namespace Dalnonix.ContentGraph.Cms.Job.Internal
{
    [ScheduledPlugIn(GUID = "E652F3BD-F550-40E8-8743-2C39CDA651DA"
        , DisplayName = "Dalnonix Graph Delta Synchronization"
        , DefaultEnabled = true, IntervalLength = 60, IntervalType = ScheduledIntervalType.Minutes, Restartable = true)]
    [ServiceConfiguration]
    public class DeltaSynchronizationJob : ScheduledJobBase
    {
        private readonly ILogger<DeltaSynchronizationJob> _logger;
        private readonly IContentIndexingJobService _contentIndexingJobService;
        private readonly DeltaSynchronizationJobService _deltaSynchronizationJobService;
        /// <summary>
        /// Persists the ID of the last synchronized activity; Execute reads it at the start and
        /// writes it after indexing.
        /// </summary>
        private readonly DeltaSynchronizationJobStore _store;
        private readonly ProtectedModuleOptions _protectedModuleOptions;
        private readonly IScheduledJobRepository _scheduledJobRepository;
        private readonly IActivityQueryService _activityQueryService;
        private bool _disposed = false;
        /// <summary>
        /// One token source per job instance, cancelled by Stop and passed to the delete and index
        /// calls.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private const string Message_Stop_Job = "Stop of job was called";
        public DeltaSynchronizationJob()
            : this(
                ServiceLocator.Current.GetInstance<IContentIndexingJobService>(),
                ServiceLocator.Current.GetInstance<DeltaSynchronizationJobService>(),
                ServiceLocator.Current.GetInstance<DeltaSynchronizationJobStore>(),
                ServiceLocator.Current.GetInstance<ProtectedModuleOptions>(),
                ServiceLocator.Current.GetInstance<IScheduledJobRepository>(),
                ServiceLocator.Current.GetInstance<IActivityQueryService>(),
                ServiceLocator.Current.GetInstance<ILogger<DeltaSynchronizationJob>>())
        {
        }

        internal DeltaSynchronizationJob(IContentIndexingJobService contentIndexingJobService,
            DeltaSynchronizationJobService deltaSynchronizationJobService,
            DeltaSynchronizationJobStore store,
            ProtectedModuleOptions protectedModuleOptions,
            IScheduledJobRepository scheduledJobRepository,
            IActivityQueryService activityQueryService,
            ILogger<DeltaSynchronizationJob> logger)
        {
            _contentIndexingJobService = contentIndexingJobService;
            _deltaSynchronizationJobService = deltaSynchronizationJobService;
            _store = store;
            _protectedModuleOptions = protectedModuleOptions;
            _scheduledJobRepository = scheduledJobRepository;
            _activityQueryService = activityQueryService;
            _logger = logger;
            // Lets the scheduler offer Stop for this job.
            IsStoppable = true;

            _cancellationTokenSource = new CancellationTokenSource();
        }

        protected override void OnStatusChanged(string statusMessage)
        {
            // Each status update is also written to the debug log before the base class records
            // it.
            _logger.LogDebug(statusMessage);
            base.OnStatusChanged(statusMessage);
        }

        public override void Stop()
        {
            // Repeated stop requests cancel only once.
            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        public override string Execute()
        {
            OnStatusChanged("Reading content activities from change log");

            var lastProcessedActivityId = _store.LoadLastProcessedActivityId();

            // When this job has never run, the stored checkpoint is replaced with the first
            // content activity created after the full indexing job last ran, so the delta starts
            // from the time of that run.
            if (IsFirstTime("DeltaSynchronizationJob"))
            {
                var contentIndexingJob = GetJob("ContentIndexingJob");

                // Without a full indexing run there is no baseline, so the job returns here and
                // saves nothing.
                if (contentIndexingJob == null || contentIndexingJob.LastExecution == DateTime.MinValue)
                    return "Execute Dalnonix Graph content synchronization job first!";

                var latestActivity = GetActivityIdByDateTime(contentIndexingJob.LastExecution);

                // If no activity follows that run, the stored checkpoint is kept.
                if (latestActivity is not null)
                    lastProcessedActivityId = latestActivity.ID;
            }

            var activities = _deltaSynchronizationJobService.ExtractActivities(lastProcessedActivityId).GetAwaiter().GetResult();

            try
            {
                OnStatusChanged("Removing redundant content versions from Dalnonix Graph");
                var deleteOperations = _deltaSynchronizationJobService
                    .DeleteAsync(activities.DeletedContentActions, _cancellationTokenSource.Token).GetAwaiter().GetResult();

                // A failed delete stops the run before indexing and before any checkpoint is
                // saved. Only the first failure's message is reported, HTML-encoded since the
                // job's result text carries HTML such as the Details link.
                if (DeltaSynchronizationJobService.HasErrorFromRequest(deleteOperations))
                {
                    var message = HttpUtility.HtmlEncode(deleteOperations.OfType<Query.Base.Api.Responses.ValueResponse<Query.Base.Api.Models.StreamResponse>>()
                        .FirstOrDefault(t => t.Result == Query.Base.Api.Responses.Result.Failure)?.Error?.Message ?? "");
                    throw new Exception("There's an issue during contents are being indexed: " + message + ". (see log for more information)");
                }

                OnStatusChanged("Syncing content items to Dalnonix Graph");
                var (lastActivityId, indexingOperations) = _deltaSynchronizationJobService
                    .Index(activities.ModifiedContentActions, _cancellationTokenSource.Token)
                    .GetAwaiter().GetResult();

                // Started before the error check, so indexing results are reported even on
                // failure. Its task is awaited only on the success path, for the job ID used in
                // the Details link.
                var jobIdTask = _contentIndexingJobService.SendIndexingJobResult(indexingOperations);

                var hasIndexingError = DeltaSynchronizationJobService.HasErrorFromRequest(indexingOperations);

                // A null deletions list counts as 0.
                var lastProcessedDeletedActivityId = activities.DeletedContentActions?.MaxBy(m => m.ActivityId)?.ActivityId ?? 0;
                // After an indexing error the checkpoint moves only as far as Index reached, so
                // deletion IDs can't push it further. With lastActivityId 120 and highest deleted
                // 130, the result is 130 without errors and 120 with them.
                var lastProcessId = !hasIndexingError ? Math.Max(lastActivityId, lastProcessedDeletedActivityId) : lastActivityId;

                // Saving only a larger value keeps the checkpoint from moving backward when
                // nothing new was processed.
                if (lastProcessId > lastProcessedActivityId)
                {
                    _store.SaveLastProcessedActivityId(lastProcessId);
                }

                // The checkpoint is saved before this throws, so a failed run still keeps the
                // progress it made.
                if (hasIndexingError)
                {
                    var allErrors = indexingOperations.OfType<Query.Base.Api.Responses.ValueResponse<Query.Base.Api.Models.StreamResponse>>()
                        .Where(t => t.Result == Query.Base.Api.Responses.Result.Failure)
                        .Select(i => HttpUtility.HtmlEncode(i.Error?.Message) ?? "");
                    throw new Exception("There's an issue during contents are being indexed: " + String.Join(", ", allErrors) + " (see log for more information)");
                }

                var jobId = jobIdTask.GetAwaiter().GetResult();
                return BuildJobResultMessage(activities.ModifiedContentActions.Count + activities.DeletedContentActions.Count, jobId);
            }
            catch (OperationCanceledException)
            {
                // A stop during delete or index ends the run with the stop message instead of an
                // error.
                return Message_Stop_Job;
            }
        }

        private string BuildJobResultMessage(int totalOps, string indexingJobId)
        {
            var jobResult = new StringBuilder();
            // Counts of 0 and 1 both use the singular wording.
            jobResult.AppendLine(totalOps > 1
                ? $"'{totalOps}' operations were sent to Dalnonix Graph."
                : $"'{totalOps}' operation was sent to Dalnonix Graph.");

            // The completion line is the same either way; only a non-empty indexing job ID adds a
            // Details link under the protected module root path.
            if (string.IsNullOrEmpty(indexingJobId))
            {
                jobResult.AppendLine(" Dalnonix Graph delta synchronization job run completely!");
            }
            else
            {
                jobResult.AppendLine(" Dalnonix Graph delta synchronization job run completely!");
                jobResult.AppendLine($"<a href='/{_protectedModuleOptions.GetRootPath()}/contentgraph/journal/status?jobId={indexingJobId}' target='_blank'>Details</a>");
            }

            return jobResult.ToString();
        }

        private bool IsFirstTime(string jobName)
        {
            // A missing job counts as not first time, so no baseline lookup is tried.
            var job = GetJob(jobName);
            if (job == null)
            {
                return false;
            }

            return job.LastExecution == DateTime.MinValue;
        }

        private ScheduledJob GetJob(string jobName)
        {
            // The first job whose TypeName ends with jobName is returned.
            return _scheduledJobRepository.List().FirstOrDefault(x => x.TypeName.EndsWith(jobName));
        }

        private ContentActivity GetActivityIdByDateTime(DateTime startTime)
        {
            // Asks for just the earliest content activity created after startTime.
            var activityQuery = new ActivityQuery()
            {
                CreatedAfter = startTime,
                ActivityType = "Content",
                Order = ActivityOrder.Ascending,
                MaxResults = 1
            };

            var activityResult = _activityQueryService.ListActivitiesAsync(activityQuery).GetAwaiter().GetResult();
            return activityResult.OfType<ContentActivity>().FirstOrDefault();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes later calls no-ops; the token source is released only when
            // disposing is true.
            if (!_disposed)
            {
                if (disposing)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }

                _disposed = true;
            }
        }
    }
}
