/*
 * Drives a staged full rebuild as a small state machine whose state lives in an
 * ISmoothDeployJobStore. Every public method loads the stored SmoothDeployJobState, changes its
 * phase and audit fields, and saves it back, so nothing is held between calls. Start launches one
 * scheduled job, and TransitionToSyncing moves the phase to SYNCDELTA, the only phase in which
 * Commit accepts the new deployment through GraphQLService. Stop, Abandon and Revert cancel that
 * job first. ResetAccountAsync purges the index through IClient.
 */
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Extensions;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using Dalnonix.Query.Base;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using Microsoft.AspNetCore.Http;
using EPiServer.Logging;
using EPiServer.Scheduler;
using EPiServer.Security;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.NetCore.Services
{
    internal sealed class SmoothRebuildService
    {
        /// <summary>
        /// Id of the scheduled job that runs the rebuild; every method that starts, cancels,
        /// reschedules or reads the job parses this same value.
        /// </summary>
        private const string SmoothRebuildJobId = "1EAC9A34-F89C-44B4-865F-BCBF7B2ABA95";

        private ISmoothDeployJobStore _store;
        private IScheduledJobExecutor _scheduledJobExecutor;
        private IScheduledJobRepository _scheduledJobRepository;
        private GraphQLService _graphqlService;
        private LocalizationService _localizationService;
        private IClient _client;

        public SmoothRebuildService(
            ISmoothDeployJobStore store,
            IScheduledJobExecutor scheduledJobExecutor,
            IScheduledJobRepository scheduledJobRepository,
            GraphQLService graphqlService,
            IBackgroundContextFactory backgroundContextFactory,
            LocalizationService localizationService,
            IClient client)
        {
            _store = store;
            _scheduledJobExecutor = scheduledJobExecutor;
            _scheduledJobRepository = scheduledJobRepository;
            _localizationService = localizationService;
            _graphqlService = graphqlService;
            _client = client;
        }

        /// <summary>
        /// Records who started the rebuild, falling back to "Unknown" when the principal has no
        /// name. The state is saved before the job is launched, so the stored phase already reads
        /// SYNCINPROGRESS when the job starts. The task from StartAsync is discarded, so this
        /// returns without waiting for the run.
        /// </summary>
        public SmoothDeployJobState Start()
        {
            var job = _scheduledJobRepository.Get(Guid.Parse(SmoothRebuildJobId));
            var state = new SmoothDeployJobState()
            {
                StartedSyncAt = DateTime.UtcNow,
                StartedBy = PrincipalInfo.CurrentPrincipal.Identity?.Name ?? "Unknown",
                JobPhase = SmoothDeployJobState.SmoothDeployJobPhases.SYNCINPROGRESS,
                LastError = null
            };

            _store.SaveJobState(state);

            _ = _scheduledJobExecutor.StartAsync(job);

            return state;
        }

        /// <summary>
        /// Cancels the job, then returns the stored state to IDLE and clears the delta, commit,
        /// revert and abandon times along with ItemsToSync and LastProcessedActivityId, so no
        /// progress from the stopped run remains in the stored state.
        /// </summary>
        public SmoothDeployJobState Stop()
        {
            _scheduledJobExecutor.Cancel(Guid.Parse(SmoothRebuildJobId));
            var state = _store.LoadJobState();
            state.StoppedBy = PrincipalInfo.CurrentPrincipal.Identity?.Name ?? "Unknown";
            state.StartedDeltaSyncAt = null;
            state.CommittedAt = null;
            state.RevertedAt = null;
            state.AbandonedAt = null;
            state.StoppedAt = DateTime.UtcNow;
            state.ItemsToSync = 0;
            state.LastProcessedActivityId = 0;
            state.JobPhase = SmoothDeployJobState.SmoothDeployJobPhases.IDLE;

            _store.SaveJobState(state);

            return state;
        }

        public SmoothDeployJobState Commit()
        {
            var state = _store.LoadJobState();
            // Commit only acts in the SYNCDELTA phase; in any other phase the loaded state is
            // returned unchanged, and nothing is accepted or saved.
            if (state.JobPhase == SmoothDeployJobState.SmoothDeployJobPhases.SYNCDELTA)
            {
                _graphqlService.AcceptNewDeployment();

                state.CommitedBy = PrincipalInfo.CurrentPrincipal.Identity?.Name ?? "Unknown";
                state.CommittedAt = DateTime.UtcNow;
                state.JobPhase = SmoothDeployJobState.SmoothDeployJobPhases.COMMITED;

                _store.SaveJobState(state);
            }

            return state;
        }

        public SmoothDeployJobState Abandon()
        {
            _scheduledJobExecutor.Cancel(Guid.Parse(SmoothRebuildJobId));
            var state = _store.LoadJobState();
            state.JobPhase = SmoothDeployJobState.SmoothDeployJobPhases.ABANDONED;
            state.AbandonedBy = PrincipalInfo.CurrentPrincipal.Identity?.Name ?? "Unknown";
            state.AbandonedAt = DateTime.UtcNow;
            _store.SaveJobState(state);

            // Schedule for soon
            var job = _scheduledJobRepository.Get(Guid.Parse(SmoothRebuildJobId));
            // Setting the next execution to the current time makes the job due at once, for the
            // scheduler to pick up on its own.
            job.NextExecution = DateTime.Now;
            _scheduledJobRepository.Save(job);

            return state;
        }

        public SmoothDeployJobState Revert()
        {
            // Cancels the job before rolling back, then asks GraphQLService to revert the new
            // deployment and returns the phase to IDLE; unlike Stop, it leaves the earlier
            // timestamps and counters in the stored state.
            _scheduledJobExecutor.Cancel(Guid.Parse(SmoothRebuildJobId));
            var state = _store.LoadJobState();
            _graphqlService.RevertNewDeployment();
            state.RevertedBy = PrincipalInfo.CurrentPrincipal.Identity?.Name ?? "Unknown";
            state.RevertedAt = DateTime.UtcNow;
            state.JobPhase = SmoothDeployJobState.SmoothDeployJobPhases.IDLE;
            _store.SaveJobState(state);

            return state;
        }

        public async Task<(bool, string)> ResetAccountAsync(CancellationToken cancellationToken)
        {
            var state = _store.LoadJobState();
            // Reset is refused while the state reports an active slot or after an abandon,
            // returning false with a localized message.
            if (state.HasActiveSlot || state.JobPhase == SmoothDeployJobState.SmoothDeployJobPhases.ABANDONED)
            {
                var errorMessage = _localizationService.GetString("/dalnonix/contentgraph/smoothrebuild/resetdisabledmessage");
                return (false, errorMessage);
            }

            var response = await _client.PurgeContentTypeAndDataAsync("default", cancellationToken);
            
            // A failure whose error status is 404 falls through and is recorded as a successful
            // reset; any other failure returns early with its message and leaves ResetBy and
            // ResetAt untouched.
            if (response.Error?.Status != 404 && response.Result == Dalnonix.Query.Base.Api.Responses.Result.Failure)
            {
                return (false, response.Error?.Message ?? "Unspecified error occured");   
            }

            state.ResetBy = PrincipalInfo.CurrentPrincipal.Identity?.Name ?? "Unknown";
            state.ResetAt = DateTime.UtcNow;
            _store.SaveJobState(state);
            
            return (true,"Your account has been reset successfully!");
        }

        public SmoothDeployJobState GetCurrentState()
        {
            // The scheduled job's current status message is copied onto the loaded state for
            // display only and is not saved back; if the job is not found, the state is returned
            // as loaded.
            var state = _store.LoadJobState();

            var job = _scheduledJobRepository.Get(Guid.Parse(SmoothRebuildJobId));
            if (job != null)
            {
                state.StatusMessage = job.CurrentStatusMessage;
            }

            return state;
        }

        /// <summary>
        /// Moves the phase to SYNCDELTA and stamps the delta start time; like the two transition
        /// methods below, it sets the phase without checking the current one.
        /// </summary>
        public void TransitionToSyncing()
        {
            var state = _store.LoadJobState();
            state.StartedDeltaSyncAt = DateTime.UtcNow;
            state.JobPhase = SmoothDeployJobState.SmoothDeployJobPhases.SYNCDELTA;
            _store.SaveJobState(state);
        }

        public void TransitionToIdle()
        {
            var state = _store.LoadJobState();
            state.JobPhase = SmoothDeployJobState.SmoothDeployJobPhases.IDLE;
            _store.SaveJobState(state);
        }

        public void TransitionToError()
        {
            var state = _store.LoadJobState();
            state.JobPhase = SmoothDeployJobState.SmoothDeployJobPhases.ERROR;
            _store.SaveJobState(state);
        }
    }
}
