/*
 * Runs a scheduled job that acts on a stored rebuild phase: it does real work only in
 * SYNCINPROGRESS and ABANDONED. In SYNCINPROGRESS it records a start time, asks GraphQLService to
 * provision a new account version, then runs a full content-type and content sync. In ABANDONED it
 * extracts the activities logged since that start time, replays the deletions and modifications,
 * then discards the new deployment. Phase changes go through SmoothRebuildService, while errors
 * and the activity checkpoint are written to the job store. Both sync paths share one cancellation
 * source that Stop triggers, and a timer reports the running step's status while they work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;

using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Services;
using Dalnonix.ContentGraph.Cms.Services.Internal;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Base.Connection;

namespace Dalnonix.ContentGraph.Cms.Job.Internal;
/// <summary>
/// SmoothDeployJob is a state machine that performs the necessary steps for a blue/green deployment of a CMS Account in dalnonix graph
/// It will be triggered by the CMS editor to initiate 
///     a full sync
///     a syncback delta to old and
///     assigning the new account to the cms
/// It will stay in IDLE state until a sync is requested, which will trigger the job to run. 
/// 
/// </summary>
[ScheduledPlugIn(
  GUID = "1eac9a34-f89c-44b4-865f-bcbf7b2aba95",
  DisplayName = "Dalnonix Graph Smooth Rebuild",
  DefaultEnabled = true,
  IntervalType = ScheduledIntervalType.Minutes,
  IntervalLength = 100,
  Restartable = true)]
[ServiceConfiguration]
internal sealed class SmoothDeployJob : ScheduledJobBase
{
    /// <summary>
    /// Exposes the plug-in attribute's GUID, written in upper case, as a constant.
    /// </summary>
    public const string JobId = "1EAC9A34-F89C-44B4-865F-BCBF7B2ABA95";
    /// <summary>
    /// Passed to GetStatusAsync as the retry count when polling the status of the indexing job.
    /// </summary>
    private const int NumberOfRetriesRequest = 20;
    /// <summary>
    /// Returned by both sync paths when this job's own token is cancelled; Execute compares results
    /// to it ordinally to tell a stop apart from a summary.
    /// </summary>
    private const string Message_Stop_Job = "Stop of job was called";
    /// <summary>
    /// Shared by Stop and every sync call, and disposed in Execute's finally block.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly IContentIndexingJobService _contentIndexingJobService;
    private readonly IContentTypeIndexer _contentTypeIndexer;
    private readonly IGraphSynchronizationContextAccessor _contextAccessor;
    private readonly DeltaSynchronizationJobService _deltaSynchronizationJobService;
    private readonly GraphQLService _graphqlService;
    private readonly ILogger<SmoothDeployJob> _logger;
    private readonly IOptions<QueryOptions> _options;
    private readonly ProtectedModuleOptions _protectedModuleOptions;
    private readonly IScheduledJobRepository _scheduledJobRepository;
    private readonly SmoothRebuildService _smoothRebuildService;
    private readonly ISmoothDeployJobStore _store;

    public SmoothDeployJob(IContentIndexingJobService contentIndexingJobService,
      IContentTypeIndexer contentTypeIndexer,
      DeltaSynchronizationJobService deltaSynchronizationJobService,
      SmoothRebuildService smoothRebuildService,
      ISmoothDeployJobStore smoothDeployJobStore,
      ProtectedModuleOptions protectedModuleOptions,
      IScheduledJobRepository scheduledJobRepository,
      IOptions<QueryOptions> options,
      GraphQLService graphQLService,
      IGraphSynchronizationContextAccessor contextAccessor,
      ILogger<SmoothDeployJob> logger)
    {
        _contentIndexingJobService = contentIndexingJobService;
        _contentTypeIndexer = contentTypeIndexer;
        _deltaSynchronizationJobService = deltaSynchronizationJobService;
        _smoothRebuildService = smoothRebuildService;
        _store = smoothDeployJobStore;
        _protectedModuleOptions = protectedModuleOptions;
        _scheduledJobRepository = scheduledJobRepository;
        _options = options;
        _graphqlService = graphQLService;
        _contextAccessor = contextAccessor;
        _logger = logger;

        // Allows the scheduler to offer a stop action, which ends up in Stop below.
        IsStoppable = true;
    }

    public override void Stop()
    {
        // Cancelling the shared token makes the running sync method throw
        // OperationCanceledException, which it turns into Message_Stop_Job.
        if (!_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Returns the scheduler's status text. That is empty when idle or in a phase this job does not
    /// act on, a summary or Message_Stop_Job from a sync path, or a hint when the content sync job
    /// has not run. Failures are stored in the state and rethrown as ServiceException.
    /// </summary>
    public override string Execute()
    {
        try
        {
            var indexingJobId = Guid.NewGuid();
            var indexingJobIdValue = indexingJobId.ToString();
            // SkipHashCheck is set so the hash comparison is bypassed for this full resync.
            FullIndexingGraphSynchronizationContext context = new(_cancellationTokenSource.Token) { SkipHashCheck = true };
            // Published through the accessor for the duration of the run; the ABANDONED path
            // replaces it with a delta context.
            _contextAccessor.Context = context;
            using var loggerScope = _logger.BeginScope(
              new Dictionary<string, object>
              {
                ["IndexingJob"] = context.IndexingJobId,
                ["IndexingScope"] = "SmoothRebuildIndexing"
              }
            );
            // The phase is read here but only acted on after both prerequisite checks pass.
            var state = _store.LoadJobState();
            // GetJob matches by type-name suffix, so the first scheduled job whose type name ends
            // with ContentIndexingJob is used.
            var job = GetJob("ContentIndexingJob");
            // A missing job, or one whose LastExecution is still DateTime.MinValue, resets the
            // phase to idle, so a pending request is dropped rather than kept waiting.
            if (job == null ||
              job.LastExecution == DateTime.MinValue)
            {
                _smoothRebuildService.TransitionToIdle();
                return "Execute Dalnonix Graph content synchronization job first!";
            }
            // If the stored reset time is later than the last content sync, the rebuild is
            // likewise returned to idle until the sync job runs again.
            if (job.LastExecution < _store.LoadResettedAt())
            {
                _smoothRebuildService.TransitionToIdle();
                return "Execute Dalnonix Graph content synchronization job after reset!";
            }
            switch (state.JobPhase)
            {
              case SmoothDeployJobState.SmoothDeployJobPhases.IDLE:
                // Nothing was requested: each scheduled run returns at once with an empty status.
                return string.Empty;
              case SmoothDeployJobState.SmoothDeployJobPhases.SYNCINPROGRESS:
                // Saved before provisioning starts. The ABANDONED path later uses it as the lower
                // bound for replaying activities, and both paths compare it to tell whether the
                // state was replaced while they ran.
                state.StartedSyncAt = DateTime.UtcNow;
                _store.SaveJobState(state);
                OnStatusChanged("Start provisioning new slot...");
                var newAccountResult = _graphqlService.DeployNewAccountVersion();
                // Success is recognised only by the quoted "Done" token appearing in the raw
                // response text; anything else records an error and moves to the error phase.
                if (!newAccountResult.Contains("\"Done\""))
                {
                    // Reloaded so the error is written onto the latest stored state rather than
                    // the copy read at the start of the run.
                    var failedState = _store.LoadJobState();
                    failedState.LastError = "Deployment of new account version failed. Please try again.";
                    _store.SaveJobState(failedState);
                    _smoothRebuildService.TransitionToError();

                    throw new ServiceException("Deployment of new account failed");
                }

                try
                {
                    var fullSyncResult = ExecuteFullSync(indexingJobIdValue, context);
                    // A stop during the full sync does not go to the error phase; it returns to
                    // idle, or leaves the state alone if another run has taken it over.
                    if (fullSyncResult.Equals(Message_Stop_Job, StringComparison.Ordinal))
                    {
                        var currentState = _store.LoadJobState();
                        // StartedSyncAt still matching this run's value means no newer request has
                        // rewritten the state, so resetting to idle is done only then.
                        if (currentState.StartedSyncAt == state.StartedSyncAt)
                        {
                            _smoothRebuildService.TransitionToIdle();
                        }

                        return Message_Stop_Job;
                    }

                    // A completed full sync moves on to the syncing phase; this job does no work
                    // in SYNCDELTA or COMMITED.
                    _smoothRebuildService.TransitionToSyncing();
                    return fullSyncResult;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The exception filter lets cancellation propagate unchanged. Other failures
                    // store their message, switch to the error phase and are rethrown as
                    // ServiceException.
                    _logger.LogError(ex, "Smooth rebuild full sync failed");
                    var failedState = _store.LoadJobState();
                    failedState.LastError = ex.Message;
                    _store.SaveJobState(failedState);
                    _smoothRebuildService.TransitionToError();

                    throw new ServiceException("Full sync failed: " + ex.Message);
                }
              case SmoothDeployJobState.SmoothDeployJobPhases.SYNCDELTA:
                break;
              case SmoothDeployJobState.SmoothDeployJobPhases.ABANDONED:
              try
              {
                  // Captured before the replay so an interrupted abandon can check whether the
                  // state was replaced in the meantime.
                  var abandonStartedSyncAt = state.StartedSyncAt;
                  // Replays deletions and modifications logged since StartedSyncAt. It throws if
                  // StartedSyncAt is missing, and the catch below turns that into the error phase.
                  var revertResult = RevertSyncBackDeltaToOld(indexingJobIdValue, state);
                  if (revertResult.Equals(Message_Stop_Job, StringComparison.Ordinal))
                  {
                      var currentState = _store.LoadJobState();
                      // An interrupted abandon, unlike an interrupted full sync, goes to the error
                      // phase, since the replay may have applied only part of the delta.
                      if (currentState.StartedSyncAt == abandonStartedSyncAt)
                      {
                          currentState.LastError = "Abandon was interrupted before completion";
                          _store.SaveJobState(currentState);
                          _smoothRebuildService.TransitionToError();
                      }

                      return revertResult;
                  }

                  try
                  {
                      // Cleanup of the new deployment slot is best effort: a failure here is only
                      // logged.
                      _graphqlService.AbandonNewDeployment();
                  }
                  catch (Exception swapEx)
                  {
                      _logger.LogWarning(swapEx, "Failed to clean up deployment slot after abandon. Orphaned indices may remain.");
                      // Still transition to Idle - we've reconciled indices
                  }

                  _smoothRebuildService.TransitionToIdle();

                  return revertResult;
              }
              catch (Exception ex) when (ex is not OperationCanceledException)
              {
                  _logger.LogError(ex, "Smooth rebuild abandon failed");
                  var failedState = _store.LoadJobState();
                  failedState.LastError = ex.Message;
                  _store.SaveJobState(failedState);
                  _smoothRebuildService.TransitionToError();

                  throw new ServiceException("Abandon failed: " + ex.Message);
              }
              case SmoothDeployJobState.SmoothDeployJobPhases.COMMITED:
                break;
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns and rethrown ServiceExceptions.
            _cancellationTokenSource.Dispose();
        }

        return "";
    }

    private void ReportStatus(object? state)
    {
        if (state is GraphIndexingJobSynchronizationContext context)
        {
            OnStatusChanged(context.GetRunningStepStatus());
        }
    }

    /// <summary>
    /// Lists all scheduled jobs and takes the first whose type name ends with jobName, compared
    /// ordinally; null when none match.
    /// </summary>
    private ScheduledJob? GetJob(string jobName) => _scheduledJobRepository.List().FirstOrDefault(x => x.TypeName.EndsWith(jobName, StringComparison.Ordinal));

    /// <summary>
    /// Runs three steps in order: content types, content, then journal collection. Each step is
    /// started on the context before its work, so both the immediate status and the timer reports
    /// name the running step. Only cancellation of this job's token becomes Message_Stop_Job; any
    /// other exception propagates to Execute.
    /// </summary>
    private string ExecuteFullSync(Id indexingJobId, GraphIndexingJobSynchronizationContext context)
    {
        try
        {
            var period = _options.Value.ScheduleJob.JobStatusReportInterval;
            // Calls ReportStatus every JobStatusReportInterval, with the first call after one
            // interval, until it is disposed when the method exits.
            using var timer = new Timer(ReportStatus, context, period, period);
            context.StartStep<ContentTypeSynchronizationStep>();

            OnStatusChanged(context.GetRunningStepStatus());

            // Execute is synchronous, so the async indexer is awaited by blocking.
            var contentTypeResult = _contentTypeIndexer.IndexAsync(_cancellationTokenSource.Token).GetAwaiter().GetResult();
            // A null result is not treated as an error.
            if (contentTypeResult?.Result == Result.Error)
            {
                // Messages are HTML-encoded because the exception text becomes job status, which
                // can carry markup such as the Details link below.
                var error = HttpUtility.HtmlEncode(contentTypeResult.Error?.Message);
                throw new ServiceException($"There's an issue during content types are being indexed: {error}.");
            }

            context.StartStep<ContentSynchronizationStep>();
            OnStatusChanged(context.GetRunningStepStatus());

            var responses = _contentIndexingJobService.Start(_cancellationTokenSource.Token).GetAwaiter().GetResult();
            // A null response list passes. A single error response fails the whole sync, and every
            // error message is listed.
            if (responses != null &&
              responses.Any(t => t.Result == Result.Error))
            {
                var errors = responses.Where(t => t.Result == Result.Error)
                  .Select(i => HttpUtility.HtmlEncode(i.Error?.Message) ?? "");
                throw new ServiceException($"There's an issue during contents are being indexed: {string.Join(", ", errors)}. (see log for more information)");
            }

            context.StartStep<CollectingContentJournalsStep>();

            OnStatusChanged(context.GetRunningStepStatus());

            // A returned Value of 0 skips status polling and returns the summary straight away.
            if (_contentIndexingJobService.SendIndexingJobResult(indexingJobId, responses, _cancellationTokenSource.Token)
                .GetAwaiter().GetResult().Value == 0)
            {
                return context.GetSummary();
            }

            // Polls the indexing job's status, passing the retry count plus the check interval and
            // failure sleep from the ScheduleJob options.
            var result = _contentIndexingJobService.GetStatusAsync(indexingJobId,
                                                                   NumberOfRetriesRequest,
                                                                   _options.Value.ScheduleJob.CheckStatusInterval,
                                                                   _options.Value.ScheduleJob.CheckStatusSleepOnFailure,
                                                                   _cancellationTokenSource.Token).GetAwaiter().GetResult();
            if (result.Result == Result.Error)
            {
                // Builds a link to the protected module's journal status page for this job id, so
                // the failure message points to the details.
                var queryUrl =
                  $"<a href='/{_protectedModuleOptions.GetRootPath()}/contentgraph/journal/status?jobId={indexingJobId}' target='_blank'>Details</a>";
                throw new ServiceException($"There were some issues during content synchronization. Please check log file for more details. {queryUrl}");
            }

            return context.GetSummary();
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken.Equals(_cancellationTokenSource.Token))
        {
            // Cancellation raised by any other token does not match the filter and propagates.
            return Message_Stop_Job;
        }
    }

    /// <summary>
    /// Extracts the activities logged between StartedSyncAt and now, deletes and then reindexes
    /// them, and records a checkpoint. Returns the delta summary, or Message_Stop_Job if this job's
    /// token is cancelled.
    /// </summary>
    private string RevertSyncBackDeltaToOld(Id indexingJobId, SmoothDeployJobState state)
    {
        OnStatusChanged("Extracting activities since smooth rebuild started...");
        if (!state.StartedSyncAt.HasValue)
        {
            throw new InvalidOperationException("Smooth deploy job state does not contain StartedSyncAt value. Cannot sync delta to old slot.");
        }
        // The window ends at the current UTC time; the first argument is passed as null.
        var deltaUpdates = _deltaSynchronizationJobService.ExtractActivities(
          null, state.StartedSyncAt.Value, DateTime.UtcNow).GetAwaiter().GetResult();
        // A delta context sized by the modified and deleted counts replaces the full-indexing
        // context on the accessor for the rest of the run.
        DeltaIndexingGraphSynchronizationContext context = new(false, 0, deltaUpdates.ModifiedContentActions.Count,
          deltaUpdates.DeletedContentActions.Count, DateTime.UtcNow, _cancellationTokenSource.Token) { SkipHashCheck = true };
        _contextAccessor.Context = context;
        var period = _options.Value.ScheduleJob.JobStatusReportInterval;
        using var timer = new Timer(ReportStatus, context, period, period);
        try
        {
            // Steps are started only when there is work, but DeleteAsync and Index are still
            // called when the lists are empty.
            if (deltaUpdates.DeletedContentActions.Count > 0)
            {
                context.StartStep<ContentDeletionStep>();
                OnStatusChanged(context.GetRunningStepStatus());
            }
            var (lastDeletedActivityId, indexingDeletionResults) = _deltaSynchronizationJobService.DeleteAsync(
              deltaUpdates.DeletedContentActions, _cancellationTokenSource.Token).GetAwaiter().GetResult();
            // A deletion failure throws before any indexing happens or any checkpoint is saved.
            if (indexingDeletionResults.Any(ContentIndexingJobBase.IsErrorIndexingRequest))
            {
                var error = indexingDeletionResults.FirstOrDefault(r => r.Result == Result.Error)?.Error?.Message ?? "";
                throw new ServiceException($"There's an issue during content deletion: {HttpUtility.HtmlEncode(error)}. (see log for more information)");
            }

            if (deltaUpdates.ModifiedContentActions.Count > 0)
            {

                context.StartStep<ContentSynchronizationStep>();
                OnStatusChanged(context.GetRunningStepStatus());
            }

            var (lastIndexingActivityId, batchedIndexingResults) =
              _deltaSynchronizationJobService.Index(deltaUpdates.ModifiedContentActions, _cancellationTokenSource.Token).GetAwaiter().GetResult();

            if (deltaUpdates.ModifiedContentActions.Count > 0)
            {
                context.StartStep<CollectingContentJournalsStep>();
                OnStatusChanged(context.GetRunningStepStatus());
            }
            // Indexing results are sent even when some failed, before the failure check below.
            _contentIndexingJobService.SendIndexingJobResult(indexingJobId, batchedIndexingResults, _cancellationTokenSource.Token).GetAwaiter()
              .GetResult();
            var deltaSyncFailed = batchedIndexingResults.Any(ContentIndexingJobBase.IsErrorIndexingRequest<ValueResponse<StreamResponse>>);

            // On an indexing failure the checkpoint stays at the last indexed activity; otherwise
            // it takes the higher of the two ids. For example, indexed 120 and deleted 135 gives
            // 135, but 120 if indexing failed.
            var newCheckpoint = deltaSyncFailed ? lastIndexingActivityId : Math.Max(lastIndexingActivityId, lastDeletedActivityId);
            // A checkpoint of zero or less leaves the stored one unchanged.
            if (newCheckpoint > 0)
            {
                _store.SaveLastProcessedActivityId(newCheckpoint);
            }

            if (deltaSyncFailed)
            {
                var error = batchedIndexingResults.OfType<ValueResponse<StreamResponse>>().Where(t => t.Result == Result.Error)
                  .Select(i => HttpUtility.HtmlEncode(i.Error?.Message) ?? "");
                throw new ServiceException(
                  $"There's an issue during contents are being indexed: {string.Join(", ", error)} (see log for more information)");
            }

            return context.GetSummary();
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken.Equals(_cancellationTokenSource.Token))
        {
            return Message_Stop_Job;
        }
    }
}
