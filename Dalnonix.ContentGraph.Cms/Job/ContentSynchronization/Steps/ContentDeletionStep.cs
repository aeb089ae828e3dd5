/*
 * Renders the HTML summary and status line for the step that removes deleted content from the
 * index. Batches collect in a concurrent bag through AddBatch. The summary is built from whatever
 * batches are present when it is called. It counts all batch sizes as deleted and Error batches as
 * failed. Then it lists error messages and, within a size limit, warning messages.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps
{
    internal sealed class ContentDeletionStep: GraphSynchronizationStep
    {
        /// <summary>
        /// ConcurrentBag lets AddBatch be called from several threads at once. Its order is not
        /// guaranteed, so listed messages may appear in any order.
        /// </summary>
        public ConcurrentBag<ContentSynchronizationBatch> Batches { get; } = new();

        public void AddBatch(ContentSynchronizationBatch batch)
        {
            Batches.Add(batch);
        }

        public override void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps)
        {
            // The deleted total includes failed batches: batches of size 100 and 50, with the 50
            // failing, give Deleted 150 and Failed 50 (33.33%).
            var totalProcessed = Batches.Sum(x => x.Size);
            var errorBatches = Batches.Where(b => b.Response?.Result == Result.Error).ToArray();
            var failedItems = errorBatches.Sum(x => x.Size);

            AppendSummaryHeader(summaryBuilder, stepNumber, totalSteps, totalProcessed, failedItems);
            AppendSummaryErrors(summaryBuilder, errorBatches);
            AppendSummaryWarnings(summaryBuilder);
        }

        private void AppendSummaryHeader(StringBuilder summaryBuilder, int stepNumber, int totalSteps, int totalProcessed, int failedItems)
        {
            AppendStepNumberAndRunningTime(summaryBuilder, stepNumber, totalSteps);
            summaryBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $"Removing deleted content | Deleted: {totalProcessed}");
            if (failedItems > 0)
            {
                // Same rounding as the processing step: two decimals, midpoints away from zero.
                summaryBuilder.Append(System.Globalization.CultureInfo.InvariantCulture, $" • Failed: {failedItems} ({Math.Round((double)failedItems / totalProcessed * 100, 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)}%)");
            }
        }

        private static void AppendSummaryErrors(StringBuilder summaryBuilder, ContentSynchronizationBatch[] errorBatches)
        {
            // The section is skipped only when there are no error batches at all.
            if (errorBatches.Length == 0) return;
            
            summaryBuilder.Append("<br/>");
            summaryBuilder.Append("<b>Errors:</b>");
            summaryBuilder.Append("<ul>");
            // Error batches without a message still count as failed above but get no list entry.
            // If none have a message, an empty list is written.
            foreach (var batchError in errorBatches.Where(w => w.Response?.Error?.Message is not null))
            {
                summaryBuilder.Append("<li>");
                summaryBuilder.Append(System.Web.HttpUtility.HtmlEncode(batchError.Response.Error.Message));
                summaryBuilder.Append("</li>");
            }
            summaryBuilder.Append("</ul>"); 
        }

        private void AppendSummaryWarnings(StringBuilder summaryBuilder)
        {
            // Only Warning results that carry a message are listed. Warnings without a message are
            // dropped entirely.
            var warningBatches = Batches.Where(b => b.Response is {Result: Result.Warning, WarningMessage: not null}).ToArray();
            if (warningBatches.Length == 0) return;

            summaryBuilder.Append("<br/>");
            summaryBuilder.Append("<b>Warnings:</b>");
            summaryBuilder.Append("<ul>");
            foreach (var batch in warningBatches)
            {
                // Checked before each entry against the limit 3500. Once the check returns true, a
                // single "more warnings" entry ends the list and the remaining warnings are left
                // out.
                if (IsSummaryToBig(summaryBuilder, 3500))
                {
                    summaryBuilder.Append("<li>... more warnings</li>");
                    break;
                }
                summaryBuilder.Append("<li>");
                summaryBuilder.Append(System.Web.HttpUtility.HtmlEncode(batch.Response.WarningMessage));
                summaryBuilder.Append("</li>");
            }
            summaryBuilder.Append("</ul>");
        }

        public override void AppendStepStatus(StringBuilder statusBuilder)
        {
            // Any status outside the five named ones maps to an empty string, so nothing visible
            // is appended.
            var temp = Status switch
            {
                GraphSynchronizationStepStatus.NotStarted => " Start removing deleted content items...",
                GraphSynchronizationStepStatus.Running => " Removing deleted content items...",
                GraphSynchronizationStepStatus.Completed => " Removing deleted content items completed.",
                GraphSynchronizationStepStatus.Failed => " Removing deleted content items completed with errors.",
                GraphSynchronizationStepStatus.Canceled => " Removing deleted content items was canceled.",
                _ => string.Empty
            };
            statusBuilder.Append(temp);
        }
    }
}
