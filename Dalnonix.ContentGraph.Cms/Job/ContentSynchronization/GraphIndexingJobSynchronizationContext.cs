/*
 * Tracks a synchronization run as an ordered list of steps whose statuses drive everything else,
 * since starting, canceling and failing all act on the first running step or the last started one.
 * Derived classes fill Steps in their constructors. The typed step properties resolve lazily on
 * first read, so they must not be read before the list is filled. The Finish and Add helpers
 * record results on one step and do nothing when that step type is absent. GetSummary builds an
 * HTML report from the overall status, the job id, any stored exception and each started step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Shell;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Base.Api.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization
{
    internal abstract class GraphIndexingJobSynchronizationContext : GraphSynchronizationContext
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Lazy, so the protected root path is read on first use rather than when the type loads;
        /// the job id is appended after the query string.
        /// </summary>
        internal static readonly Lazy<string> PathToJournal = new Lazy<string>(() => Paths.ProtectedRootPath + "ContentGraph/journal/status?jobId=");

        /// <summary>
        /// Each lazy finds the first step of its type in Steps and caches it on first read, so a
        /// step added after that is never seen.
        /// </summary>
        private readonly Lazy<ContentTypeSynchronizationStep> _contentTypeSynchronizationStep;
        private readonly Lazy<ContentSynchronizationStep> _contentSynchronizationStep;
        private readonly Lazy<CollectingContentJournalsStep> _collectingContentJournalsStep;

        /// <summary>
        /// Uses the current UTC time as the run's start time.
        /// </summary>
        protected GraphIndexingJobSynchronizationContext(
            string name,
            CancellationToken cancellationToken) : this(name, DateTime.UtcNow, cancellationToken)
        {
        }

        /// <summary>
        /// Generates a new GUID string as the job id, so each context gets its own correlation id.
        /// </summary>
        protected GraphIndexingJobSynchronizationContext(
            string name,
            DateTime startTime,
            CancellationToken cancellationToken) : this(Guid.NewGuid().ToString(), name, startTime, cancellationToken)
        {
        }

        internal List<GraphSynchronizationStep> Steps { get; } = new List<GraphSynchronizationStep>();

        protected GraphIndexingJobSynchronizationContext(
            string indexingJobId,
            string name,
            DateTime startTime,
            CancellationToken cancellationToken)
        {
            IndexingJobId = indexingJobId;
            _name = name;
            _stopwatch.Restart();
            _contentTypeSynchronizationStep = new Lazy<ContentTypeSynchronizationStep>(() =>
                Steps.FirstOrDefault(x => x is ContentTypeSynchronizationStep) as ContentTypeSynchronizationStep);
            _contentSynchronizationStep = new Lazy<ContentSynchronizationStep>(() =>
                Steps.FirstOrDefault(x => x is ContentSynchronizationStep) as ContentSynchronizationStep);
            _collectingContentJournalsStep = new Lazy<CollectingContentJournalsStep>(() =>
                Steps.FirstOrDefault(x => x is CollectingContentJournalsStep) as CollectingContentJournalsStep);
            StartTime = startTime;
            CancellationToken = cancellationToken;
        }

        public string IndexingJobId { get; }
        public DateTime StartTime { get; }

        internal ContentTypeSynchronizationStep ContentTypeSynchronizationStep => _contentTypeSynchronizationStep.Value;
        
        internal ContentSynchronizationStep ContentSynchronizationStep => _contentSynchronizationStep.Value;
        
        internal CollectingContentJournalsStep CollectingContentJournalsStep => _collectingContentJournalsStep.Value;

        protected Exception Exception { get; set; }

        protected CancellationToken CancellationToken { get; }

        /// <summary>
        /// Cancels at most one step, in this order: the first running step; otherwise nothing if a
        /// step is already canceled; otherwise the first not-started step; otherwise the last
        /// started step unless it completed or failed. Example: with steps Completed, NotStarted,
        /// NotStarted, the second step becomes Canceled, and the next StartStep then throws
        /// OperationCanceledException.
        /// </summary>
        public void Cancel()
        {
            var runningStep = Steps.FirstOrDefault(s => s.Status == GraphSynchronizationStepStatus.Running);
            if (runningStep != null)
            {
                runningStep.StopExecution(GraphSynchronizationStepStatus.Canceled);
                return;
            }

            // An earlier cancel already marked a step, so repeated calls change nothing more.
            if (Steps.Any(s => s.Status == GraphSynchronizationStepStatus.Canceled))
            {
                return;
            }

            var notStartedStep = Steps.FirstOrDefault(s => s.Status == GraphSynchronizationStepStatus.NotStarted);
            if (notStartedStep != null)
            {
                notStartedStep.StopExecution(GraphSynchronizationStepStatus.Canceled);
                return;
            }

            var lastStepWithStatus = Steps.LastOrDefault(s => s.Status != GraphSynchronizationStepStatus.NotStarted);
            // This point is reached only when no step is running or not started. A Completed or
            // Failed step keeps its status, and with an empty list there is nothing to stop.
            if (lastStepWithStatus is not {Status: GraphSynchronizationStepStatus.Completed or GraphSynchronizationStepStatus.Failed})
            {
                lastStepWithStatus?.StopExecution(GraphSynchronizationStepStatus.Canceled);
            }
        }

        /// <summary>
        /// Stores the exception, marks the running (or last started, or first) step Failed, and
        /// then throws ContentSynchronizationException carrying the HTML summary. If it is given
        /// such an exception already, it returns at once, so a failure passing through an outer
        /// handler is not wrapped twice.
        /// </summary>
        public void Fail(Exception exception = null)
        {
            if (exception is ContentSynchronizationException)
            {
                return;
            }

            Exception = exception;
            var runningStep = GetRunningStep();
            runningStep.StopExecution(GraphSynchronizationStepStatus.Failed);
            throw new ContentSynchronizationException(GetSummary(), Exception);
        }

        /// <summary>
        /// Before starting the next step, it settles the last started step. A still-running step is
        /// marked Completed. A canceled step throws OperationCanceledException. Any other
        /// non-completed status, such as Failed, throws ContentSynchronizationException with the
        /// summary, unless throwIfPreviousStepFailed is false.
        /// </summary>
        public void StartStep<TStep>(bool throwIfPreviousStepFailed = true) where TStep : GraphSynchronizationStep
        {
            // Throws at once if the job's token is already canceled, before any step status
            // changes.
            CancellationToken.ThrowIfCancellationRequested();

            var previousStep = Steps.LastOrDefault(s => s.Status != GraphSynchronizationStepStatus.NotStarted);
            if (previousStep != null)
            {
                if (previousStep is not {Status: GraphSynchronizationStepStatus.Completed})
                {
                    if (previousStep.Status == GraphSynchronizationStepStatus.Running)
                    {
                        previousStep.StopExecution(GraphSynchronizationStepStatus.Completed);
                    }
                    else if (previousStep.Status == GraphSynchronizationStepStatus.Canceled)
                    {
                        throw new OperationCanceledException(CancellationToken);
                    }
                    else if (throwIfPreviousStepFailed)
                    {
                        throw new ContentSynchronizationException(GetSummary());
                    }
                }
            }

            // The first not-started step starts only if it is a TStep. Otherwise the cast gives
            // null and nothing starts, so callers must start steps in the order they were added.
            var currentStep = Steps.FirstOrDefault(s => s.Status == GraphSynchronizationStepStatus.NotStarted) as TStep;

            currentStep?.StartExecution();
        }

        /// <summary>
        /// The step is stopped before results are stored. The counts stay 0 when the caller leaves
        /// them out.
        /// </summary>
        public void FinishContentTypeStep(GraphSynchronizationStepStatus status, Response response, int contentTypes = 0, int languages = 0)
        {
            var contentTypeStep = ContentTypeSynchronizationStep;
            if (contentTypeStep == null) return;

            contentTypeStep.StopExecution(status);
            contentTypeStep.Response = response;
            contentTypeStep.NumberOfContentTypes = contentTypes;
            contentTypeStep.NumberOfLanguages = languages;
        }

        public void FinishContentStep(GraphSynchronizationStepStatus status, IEnumerable<Response> responses = null)
        {
            var contentStep = ContentSynchronizationStep;
            if (contentStep == null) return;

            if (responses != null)
            {
                foreach (var response in responses)
                {
                    // Skips any response a batch already holds (compared with ==), so responses
                    // added earlier through AddContentBatch are not counted twice.
                    if (contentStep.Batches.Any(x => x.Response == response))
                    {
                        continue;
                    }

                    var batch = new ContentSynchronizationBatch(response.SentItemsCount) {Response = response};
                    contentStep.AddBatch(batch);
                }
            }

            contentStep.StopExecution(status);
        }

        /// <summary>
        /// Replaces the journal step's job status while leaving the step's own status unchanged,
        /// unlike FinishJournalStep.
        /// </summary>
        public void UpdateJournalStatus(IndexingJobStatusModel jobStatusModel)
        {
            var journalSyncStep = CollectingContentJournalsStep;
            if (journalSyncStep == null) return;
            journalSyncStep.JobStatus = jobStatusModel;
        }

        /// <summary>
        /// Each call replaces Response, JobStatus and Journals, so any argument left out sets its
        /// field to null. This includes a job status stored earlier by UpdateJournalStatus.
        /// </summary>
        public void FinishJournalStep(GraphSynchronizationStepStatus status, Response response = null,
            IndexingJobStatusModel jobStatusModel = null, List<CollectingContentJournalsStepModel> journals = null)
        {
            var journalSyncStep = CollectingContentJournalsStep;
            if (journalSyncStep == null) return;
            journalSyncStep.StopExecution(status);
            journalSyncStep.Response = response;
            journalSyncStep.JobStatus = jobStatusModel;
            journalSyncStep.Journals = journals;
        }

        /// <summary>
        /// These forwarders do nothing when the matching step is absent, so callers need not check
        /// which steps a delta run created.
        /// </summary>
        public void AddContentBatch(ContentSynchronizationBatch batch)
        {
            ContentSynchronizationStep?.AddBatch(batch);
        }

        public void IncrementNotChangedContentCount()
        {
            ContentSynchronizationStep?.IncrementNotChangedCount();
        }

        public void AddContentWarning(ContentReference contentReference, GraphSynchronizationErrorType type, string message)
        {
            ContentSynchronizationStep?.AddContentWarning(contentReference, type, message);
        }

        public void AddContentTypeWarning(ContentType contentType, GraphSynchronizationErrorType type, string message)
        {
            ContentTypeSynchronizationStep?.AddContentTypeWarning(contentType, type, message);
        }

        public string GetSummary()
        {
            // The journal link is written only once the content step has left NotStarted; until
            // then the job id appears as plain text.
            var isContentStepStarted = ContentSynchronizationStep != null && ContentSynchronizationStep.Status != GraphSynchronizationStepStatus.NotStarted;

            var summaryBuilder = new StringBuilder();

            // Any overall status the switch does not match is reported as failed.
            summaryBuilder.Append(_name).Append(" run ")
                .Append(GetOverallStatus() switch
                {
                    GraphSynchronizationStepStatus.Completed => "completed!",
                    GraphSynchronizationStepStatus.Canceled => "was canceled!",
                    GraphSynchronizationStepStatus.Failed => "failed!",
                    GraphSynchronizationStepStatus.Running => "is still running!",
                    _ => "failed!"
                });

            summaryBuilder.Append("<br/>");

            summaryBuilder.Append("Correlation ID: ");

            if (isContentStepStarted)
            {
                summaryBuilder.Append("<a href=\"").Append(PathToJournal.Value).Append(IndexingJobId).Append("\" target=\"_blank\">");
            }

            summaryBuilder.Append(IndexingJobId);

            if (isContentStepStarted)
            {
                summaryBuilder.Append("</a>");
            }

            if (Exception != null)
            {
                summaryBuilder.Append("<br/>");
                // Exception.ToString() puts the exception type, message and stack trace into the
                // HTML as they are.
                summaryBuilder.Append(Exception.ToString());
            }

            // Not-started steps are skipped, but numbering keeps each step's position among all
            // steps. With three steps and the first not started, the calls get 2 and 3, then 3 and
            // 3.
            for (var i = 0; i < Steps.Count; i++)
            {
                var step = Steps[i];

                if (step.Status == GraphSynchronizationStepStatus.NotStarted)
                {
                    continue;
                }

                summaryBuilder.Append("<br/>");
                step.AppendStepSummary(summaryBuilder, i + 1, Steps.Count);
            }

            return summaryBuilder.ToString();
        }

        /// <summary>
        /// Numbers the running (or last started) step by its position in Steps; for example, the
        /// second of four steps gets 2 and 4.
        /// </summary>
        public string GetRunningStepStatus()
        {
            var statusBuilder = new StringBuilder();

            var runningStep = GetRunningStep();
            var runningStepIndex = Steps.IndexOf(runningStep) + 1;

            runningStep.AppendStepNumberAndRunningTime(statusBuilder, runningStepIndex, Steps.Count);
            runningStep.AppendStepStatus(statusBuilder);

            return statusBuilder.ToString();
        }

        /// <summary>
        /// Falls back to the last started step, then to the first step. Steps must not be empty,
        /// because First() throws InvalidOperationException.
        /// </summary>
        private GraphSynchronizationStep GetRunningStep()
        {
            var runningStep = Steps.FirstOrDefault(s => s.Status == GraphSynchronizationStepStatus.Running);
            if (runningStep != null)
            {
                return runningStep;
            }

            var lastStepWithStatus = Steps.LastOrDefault(s => s.Status != GraphSynchronizationStepStatus.NotStarted);
            if (lastStepWithStatus != null)
            {
                return lastStepWithStatus;
            }

            return Steps.First();
        }

        /// <summary>
        /// Failed outranks Canceled, which outranks all-Completed; otherwise the last step's status
        /// decides. With no steps, All is true and the run counts as Completed. Example: Completed,
        /// Running, NotStarted gives NotStarted, which the summary switch reports as failed.
        /// </summary>
        private GraphSynchronizationStepStatus GetOverallStatus()
        {
            if (Steps.Any(s => s.Status == GraphSynchronizationStepStatus.Failed))
            {
                return GraphSynchronizationStepStatus.Failed;
            }

            if (Steps.Any(s => s.Status == GraphSynchronizationStepStatus.Canceled))
            {
                return GraphSynchronizationStepStatus.Canceled;
            }

            if (Steps.All(s => s.Status == GraphSynchronizationStepStatus.Completed))
            {
                return GraphSynchronizationStepStatus.Completed;
            }

            return Steps.Last().Status;
        }
    }
}
