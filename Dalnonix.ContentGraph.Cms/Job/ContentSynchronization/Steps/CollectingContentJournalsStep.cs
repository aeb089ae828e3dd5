/*
 * Renders the HTML summary and the one-line status for the step that processes content items in
 * batches (journals). AppendStepSummary totals the Journals counts, writes a header with the
 * totals, the Response error or warning and a note if the job is still running, then lists failed
 * batches as links. It takes failed batch ids from Journals, or from JobStatus when no Journals
 * are set. AppendStepStatus uses the base Status and, while running, the batch counters from
 * JobStatus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Base.Api.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps
{
    internal sealed class CollectingContentJournalsStep: GraphSynchronizationStep
    {
        public Response Response { get; set; }

        public List<CollectingContentJournalsStepModel> Journals { get; set; }

        public IndexingJobStatusModel JobStatus { get; set; }

        /// <summary>
        /// Lazy defers reading ProtectedRootPath until the first link is rendered, not when the
        /// type is initialised.
        /// </summary>
        private static readonly Lazy<string> PathToJournalStream = new Lazy<string>(() => EPiServer.Shell.Paths.ProtectedRootPath + "ContentGraph/journal/stream/");

        public override void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps)
        {
            // A null Journals gives zero for all three totals, so the header still renders.
            var totalItems = Journals?.Sum(x => x.TotalNumberOfItems) ?? 0;
            var failedItems = Journals?.Sum(x => x.FailedItems) ?? 0;
            var skippedItems = Journals?.Sum(x => x.SkippedItems) ?? 0;

            AppendSummaryHeader(summaryBuilder, stepNumber, totalSteps, totalItems, failedItems, skippedItems);
            
            // Without per-journal counts, the failing journal ids reported by JobStatus are listed
            // instead, and the method returns so the Journals branch below never runs.
            if (Journals == null && JobStatus?.FailingJournals.Any() == true)
            {
                AppendFailedBatches(summaryBuilder, JobStatus.FailingJournals);
                return;
            }

            // failedItems can only be above zero when Journals is non-null, so the query below
            // never dereferences null.
            if (failedItems <= 0) return;
            var failedJournals = Journals
                .Where(x => x.FailedItems > 0)
                .Select(x => x.JournalId);

            AppendFailedBatches(summaryBuilder, failedJournals);
        }

        private void AppendSummaryHeader(StringBuilder summaryBuilder, int stepNumber, int totalSteps, int totalItems, int failedItems, int skippedItems)
        {

            AppendStepNumberAndRunningTime(summaryBuilder, stepNumber, totalSteps);
            // InvariantCulture keeps number formatting independent of the server culture.
            summaryBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $"Process content items | Processed: {totalItems}");
            if (failedItems > 0)
            {
                // Share of failed items, rounded to two decimals with midpoints away from zero: 1
                // failed of 3 gives 33.33, and 3 of 8 gives 37.5.
                summaryBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $" • Failed: {failedItems} ({Math.Round((double)failedItems / totalItems * 100, 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}%)");
            }

            if (skippedItems > 0)
            {
                summaryBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $" • Skipped: {skippedItems}");
            }

            if (Response is not null)
            {
                // Only an Error with a message or a Warning with a message adds text. Any other
                // result adds nothing. Messages are HTML-encoded because the summary is HTML.
                switch (Response?.Result)
                {
                    case Result.Error when Response.Error?.Message is not null:
                        summaryBuilder.Append(" • Error: ").Append(System.Web.HttpUtility.HtmlEncode(Response.Error.Message));
                        break;
                    case Result.Warning when Response.WarningMessage is not null:
                        summaryBuilder.Append(" • Warning: ").Append(System.Web.HttpUtility.HtmlEncode(Response.WarningMessage));
                        break;
                }
            }

            // If the job is still running when the summary is built, the note explains that the
            // counts above are not final.
            if (JobStatus?.Status == IndexingJobStatus.Running)
            {
                summaryBuilder.Append("<br/>");
                summaryBuilder.Append("Failed while waiting for all content items to be processed. The processing continues but the status is not reported back to the job.");
            }
        }

        private static void AppendFailedBatches(StringBuilder summaryBuilder, IEnumerable<string> failedJournals)
        {
            summaryBuilder.Append("<br/>");
            summaryBuilder.Append("<b>Failed batches:</b>");
            summaryBuilder.Append("<ul>");
            foreach (var journal in failedJournals)
            {
                summaryBuilder.Append("<li>");
                    // The journal id is appended to the stream path to form the link target and is
                    // also used as the link text. Each link opens in a new tab.
                    summaryBuilder.Append("<a href=\"").Append(PathToJournalStream.Value).Append(journal).Append("\" target=\"_blank\">").Append(journal).Append("</a>");
                summaryBuilder.Append("</li>");
            }
            summaryBuilder.Append("</ul>");
        }

        public override void AppendStepStatus(StringBuilder statusBuilder)
        {
            // Statuses not matched by any case append nothing.
            switch (Status)
            {
                case GraphSynchronizationStepStatus.NotStarted:
                    statusBuilder.Append(" Start processing items...");
                    break;
                case GraphSynchronizationStepStatus.Completed:
                    statusBuilder.Append(" Processing items completed.");
                    break;
                case GraphSynchronizationStepStatus.Failed:
                    statusBuilder.Append(" Processing items completed with errors.");
                    break;
                case GraphSynchronizationStepStatus.Canceled:
                    statusBuilder.Append(" Processing items was canceled.");
                    break;
                // This case must come before the general Running case, which dereferences
                // JobStatus.
                case GraphSynchronizationStepStatus.Running when JobStatus is null:
                    statusBuilder.Append(" Processing items...");
                    break;
                case GraphSynchronizationStepStatus.Running:
                    statusBuilder.Append(" Processing items...");
                    // Each batch counter is shown only when it is non-zero, so an empty status
                    // adds just the base text.
                    if (JobStatus.TotalJournalIds != 0)
                    {
                        statusBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $" • Total batches : {JobStatus.TotalJournalIds}");
                    }

                    if (JobStatus.QueuedJournalIds != 0)
                    {
                        statusBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $" • Queued batches : {JobStatus.QueuedJournalIds}");
                    }

                    if (JobStatus.SucceededJournalIds != 0)
                    {
                        statusBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $" • Completed batches : {JobStatus.SucceededJournalIds}");
                    }

                    if (JobStatus.FailedJournalIds != 0)
                    {
                        statusBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $" • Failed batches : {JobStatus.FailedJournalIds}");
                    }

                    break;
            }
        }
    }
}
