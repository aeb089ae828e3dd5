/*
 * Holds what graph indexing jobs share: a cancellation source that Stop trips, a status callback
 * for a timer, and the work done after content batches are sent. GetIndexingJobResult sends the
 * batch responses as the job result and, if configured, polls the remote job's final status. It
 * then summarises the journals of successful stream batches into the context's journal step.
 * SendIndexingJobResultOnErrorAsync sends the results batches have already returned when a run
 * breaks off during journal collection. Dispose releases the token source and clears the shared
 * context, so derived jobs call it when a run ends.
 */
using EPiServer.Scheduler;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.ContentGraph.Cms.Services.Internal;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Models.Internal;
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Job.Internal
{
    internal abstract class ContentIndexingJobBase : ScheduledJobBase, IDisposable
    {
        /// <summary>
        /// Retry count passed to GetStatusAsync when polling for the final job status.
        /// </summary>
        internal const int NumberOfRetriesRequest = 20;
        private readonly IContentIndexingJobService _indexingJobService;
        private readonly IGraphSynchronizationContextAccessor _graphSynchronizationContextAccessor;
        private readonly QueryOptions _contentGraphCmsOptions;

        protected bool Disposed { get; set; }

        protected CancellationTokenSource CancellationTokenSource { get; }

        protected ContentIndexingJobBase(
            IContentIndexingJobService indexingJobService,
            IGraphSynchronizationContextAccessor graphSynchronizationContextAccessor,
            IOptions<QueryOptions> contentGraphCmsOptions)
        {
            IsStoppable = true;

            _indexingJobService = indexingJobService;
            _graphSynchronizationContextAccessor = graphSynchronizationContextAccessor;
            _contentGraphCmsOptions = contentGraphCmsOptions.Value;

            CancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Cancels at most once; a Stop after cancellation has already been requested does nothing.
        /// </summary>
        public override void Stop()
        {
            if (!CancellationTokenSource.IsCancellationRequested)
            {
                CancellationTokenSource.Cancel();
            }
        }

        public override string Execute() => ExecuteAsync().GetAwaiter().GetResult();

        protected abstract Task<string> ExecuteAsync();

        /// <summary>
        /// A null response gives false, because the null-conditional yields a null Result, which
        /// does not equal Error.
        /// </summary>
        internal static bool IsErrorIndexingRequest(Response response)
        {
            return response?.Result == Result.Error;
        }

        /// <summary>
        /// True only when the response is of type T and its Result is Error; an error response of
        /// another type gives false.
        /// </summary>
        internal static bool IsErrorIndexingRequest<T>(Response response)
            where T : Response
        {
            return response is T && response.Result == Result.Error;
        }

        /// <summary>
        /// Outcomes are checked in order. A Success result with Value 0 completes the journal step
        /// at once, and any non-success result fails it. With WaitUntilFinalResult off, the step
        /// completes and a bare Success is returned. Otherwise the remote job's status is polled: a
        /// failed poll or a missing status fails the step, and any other status fetches journals
        /// and ends the step as Warning or Completed.
        /// </summary>
        protected async Task<Response> GetIndexingJobResult(string indexingJobId, IEnumerable<Response> contentIndexingResults, GraphIndexingJobSynchronizationContext graphSynchronizationContext, CancellationToken cancellationToken)
        {
            var indexingJobResultResponse = await _indexingJobService.SendIndexingJobResult(indexingJobId, contentIndexingResults, cancellationToken).ConfigureAwait(false);

            if (indexingJobResultResponse is { Result: Result.Success, Value: 0 })
            {
                graphSynchronizationContext.FinishJournalStep(GraphSynchronizationStepStatus.Completed);
                return indexingJobResultResponse;
            }

            if (indexingJobResultResponse.Result != Result.Success)
            {
                graphSynchronizationContext.FinishJournalStep(GraphSynchronizationStepStatus.Failed, indexingJobResultResponse);
                return indexingJobResultResponse;
            }

            if (!_contentGraphCmsOptions.ScheduleJob.WaitUntilFinalResult)
            {
                graphSynchronizationContext.FinishJournalStep(GraphSynchronizationStepStatus.Completed);
                return new Response { Result = Result.Success };
            }

            // Uses the base token rather than the cancellationToken parameter; ContentIndexingJob
            // passes the same source's token, so both cancel together there.
            var indexingJobResponse = await _indexingJobService.GetStatusAsync(indexingJobId, NumberOfRetriesRequest, _contentGraphCmsOptions.ScheduleJob.CheckStatusInterval, _contentGraphCmsOptions.ScheduleJob.CheckStatusSleepOnFailure, CancellationTokenSource.Token).ConfigureAwait(false);

            if (indexingJobResponse.Result == Result.Error || indexingJobResponse.Value == null)
            {
                graphSynchronizationContext.FinishJournalStep(GraphSynchronizationStepStatus.Failed, indexingJobResponse, indexingJobResponse.Value);
                return indexingJobResponse;
            }

            // Counts only successful stream responses that carry a journal id, and removes the
            // "stream/" prefix, so "stream/abc" becomes "abc".
            var journalIds = contentIndexingResults
                .Where(x => x is ValueResponse<StreamResponse> { Result: Result.Success, Value.JournalId: not null })
                .Select(x => ((ValueResponse<StreamResponse>)x).Value.JournalId.Replace("stream/", string.Empty))
                .ToArray();

            var journalModels = await GetJournalsAsync(journalIds).ConfigureAwait(false);

            // Any final status other than Warning is reported as Completed.
            var finalStatus = indexingJobResponse.Value.Status == IndexingJobStatus.Warning
                ? GraphSynchronizationStepStatus.Warning
                : GraphSynchronizationStepStatus.Completed;

            graphSynchronizationContext.FinishJournalStep(finalStatus, null, indexingJobResponse.Value, journalModels);

            return indexingJobResponse;
        }

        /// <summary>
        /// Fetches journals ten ids per request: 23 ids give requests at offsets 0, 10 and 20 with
        /// sizes 10, 10 and 3. A batch that fails or returns no value is skipped, so the list can
        /// hold fewer models than ids, and an empty array makes no requests.
        /// </summary>
        private async Task<List<CollectingContentJournalsStepModel>> GetJournalsAsync(string[] journalIds)
        {
            var journalModels = new List<CollectingContentJournalsStepModel>();

            for (var i = 0; i < journalIds.Length; i += 10)
            {
                var journalBatch = new ArraySegment<string>(journalIds, i, Math.Min(10, journalIds.Length - i));

                var journals = await _indexingJobService.GetJournalsAsync(journalBatch, CancellationTokenSource.Token).ConfigureAwait(false);

                if (journals is { Result: Result.Success, Value: not null })
                {
                    foreach (var journal in journals.Value)
                    {
                        var itemCount = 0;
                        var skippedCount = 0;
                        var failCount = 0;

                        foreach (var item in journal.Items ?? Array.Empty<IndexingJournalItemModel>())
                        {
                            itemCount++;
                            // An item with no index status counts as skipped, a status of 400 or
                            // above as a failure, and one below 400 only in the item total.
                            if (item.Index?.Status == null)
                            {
                                skippedCount++;
                            }
                            else if (item.Index.Status >= 400)
                            {
                                failCount++;
                            }
                        }

                        journalModels.Add(new CollectingContentJournalsStepModel(journal.JournalId, itemCount, skippedCount, failCount));
                    }
                }
            }

            return journalModels;
        }

        /// <summary>
        /// Sends partial results only when a context exists, its journal step is still InProgress
        /// and its content step holds batches; batches without a response are left out.
        /// CancellationToken.None keeps the send independent of the job's token, which may already
        /// be canceled.
        /// </summary>
        protected async Task SendIndexingJobResultOnErrorAsync()
        {
            var context = _graphSynchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>();
            if (context == null)
            {
                return;
            }

            if (context.CollectingContentJournalsStep?.Status != GraphSynchronizationStepStatus.InProgress)
            {
                return;
            }

            var synchronizationStep = context.ContentSynchronizationStep;
            if (synchronizationStep == null || synchronizationStep.Batches.IsEmpty)
            {
                return;
            }

            var results = synchronizationStep
                .Batches
                .Where(x => x.Response != null)
                .Select(x => x.Response);

            await _indexingJobService.SendIndexingJobResult(context.IndexingJobId, results, CancellationToken.None);
        }

        /// <summary>
        /// Timer callback; any state other than a synchronization context is ignored.
        /// </summary>
        protected void ReportStatus(object state)
        {
            if (state is not GraphIndexingJobSynchronizationContext context)
            {
                return;
            }

            OnStatusChanged(context.GetRunningStepStatus());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by Disposed, so a second call does nothing; the token source and the accessor's
        /// context are released only on the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    CancellationTokenSource.Dispose();
                    _graphSynchronizationContextAccessor.Context = null;
                }

                Disposed = true;
            }
        }
    }
}
