/*
 * Collects the results of sending content items in batches and renders them as a live progress
 * line and an HTML summary. While the send runs, callers add batches, not-changed counts and
 * per-item warnings or skips. These go into concurrent collections and an interlocked counter.
 * AppendStepSummary then totals them and writes the header, errors, warnings and skipped items, in
 * that order. The warnings and skipped sections share one truncation flag. Once the builder passes
 * the size limit, the later section prints only a marker.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Web;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps
{
    internal sealed class ContentSynchronizationStep : GraphSynchronizationStep
    {
        /// <summary>
        /// Each batch records its Size and, once sent, its Response. Summary and status totals are
        /// recomputed from this bag on every call.
        /// </summary>
        public ConcurrentBag<ContentSynchronizationBatch> Batches { get; } = new ConcurrentBag<ContentSynchronizationBatch>();

        /// <summary>
        /// Warnings are grouped per content reference, with one list of messages for each item.
        /// </summary>
        private ConcurrentDictionary<ContentReference, List<string>> Warnings { get; set; } = new ConcurrentDictionary<ContentReference, List<string>>();

        private ConcurrentBag<(ContentReference ContentReference, string Message)> Skipped { get; set; } =
            new ConcurrentBag<(ContentReference ContentReference, string Message)>();

        /// <summary>
        /// Counts items left out because they are unchanged since the last sync. It is updated
        /// through Interlocked so concurrent increments are all counted.
        /// </summary>
        private int _notChangedCount;

        /// <summary>
        /// Set when a section reaches the size limit and never reset, so it carries from the
        /// warnings section into the skipped section.
        /// </summary>
        private bool _isSummaryToBigAdded;

        public void AddBatch(ContentSynchronizationBatch batch) => Batches.Add(batch);

        public void IncrementNotChangedCount()
        {
            Interlocked.Increment(ref _notChangedCount);
        }

        /// <summary>
        /// Skipped and Warning entries go to separate collections. Any other type value falls
        /// through the switch and is dropped.
        /// </summary>
        public void AddContentWarning(ContentReference contentReference, GraphSynchronizationErrorType type, string message)
        {
            switch (type)
            {
                case GraphSynchronizationErrorType.Skipped:
                    Skipped.Add((ContentReference: contentReference, Message: message));
                    break;
                case GraphSynchronizationErrorType.Warning:
                    // The first warning for a reference creates its list, and later messages for
                    // the same reference are appended to it.
                    if (!Warnings.TryGetValue(contentReference, out var list))
                    {
                        list = new List<string>();
                        Warnings[contentReference] = list;
                    }
                    list.Add(message);
                    break;
            }
        }

        public override void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps)
        {
            // Sent counts items, not batches: two batches of sizes 50 and 20 give 70.
            var sendItems = Batches.Sum(x => x.Size);
            // Only a GeneralError result counts as failed. Batches whose Response is still null,
            // or has any other result, are not failed.
            var errorBatches = Batches.Where(b => b.Response?.Result == Result.GeneralError).ToArray();
            var failedItems = errorBatches.Sum(x => x.Size);
            var skippedCount = Skipped.Count;
            // Counts individual messages across all references, so one item with three warnings
            // adds three.
            var warningsCount = Warnings.SelectMany(x => x.Value).Count();

            // Warnings are written before skipped items so that the truncation flag set there can
            // shorten the skipped list.
            AppendSummaryHeader(summaryBuilder, stepNumber, totalSteps, sendItems, failedItems, skippedCount, warningsCount);
            AppendSummaryErrors(summaryBuilder, errorBatches);
            AppendSummaryWarnings(summaryBuilder);
            AppendSummarySkippedItems(summaryBuilder);
        }

        private void AppendSummaryHeader(StringBuilder summaryBuilder, int stepNumber, int totalSteps, int sendItems, int failedItems, int skippedCount, int warningsCount)
        {
            AppendStepNumberAndRunningTime(summaryBuilder, stepNumber, totalSteps);

            summaryBuilder
                .Append("Send content items | Sent: ")
                .Append(sendItems);

            // failedItems is part of sendItems, so when it is positive the divisor is too. For
            // example, 3 failed of 8 sent gives 37.5, rounded to two decimals with the invariant
            // culture and printed as "37.5%".
            if (failedItems > 0)
            {
                summaryBuilder
                    .Append(" • Failed: ")
                    .Append(failedItems)
                    .Append(" (")
                    .Append(Math.Round((double)failedItems / sendItems * 100, 2, MidpointRounding.AwayFromZero)
                        .ToString(CultureInfo.InvariantCulture))
                    .Append("%)");
            }

            if (skippedCount > 0)
            {
                summaryBuilder.Append(" • Skipped: ")
                    .Append(skippedCount);
            }

            if (warningsCount > 0)
            {
                summaryBuilder.Append(" • Warnings: ")
                    .Append(warningsCount);
            }
        }

        private static void AppendSummaryErrors(StringBuilder summaryBuilder, ContentSynchronizationBatch[] errorBatches)
        {
            if (errorBatches.Length == 0)
            {
                return;
            }

            summaryBuilder.Append("<br/>");
            summaryBuilder.Append("<b>Errors:</b>");
            summaryBuilder.Append("<ul>");

            // A batch with no error message still counts as failed in the header but gets no list
            // entry here. Messages are HTML-encoded before they are inserted.
            foreach (var batch in errorBatches.Where(w => w.Response?.Error?.Message != null))
            {
                summaryBuilder.Append("<li>");
                summaryBuilder.Append(HttpUtility.HtmlEncode(batch.Response!.Error!.Message));
                summaryBuilder.Append("</li>");
            }

            summaryBuilder.Append("</ul>");
        }

        private void AppendSummaryWarnings(StringBuilder summaryBuilder)
        {
            // Batch-level warning messages from the response are listed first and are written
            // without any size check.
            var warningBatches = Batches.Where(b => !string.IsNullOrEmpty(b.Response?.WarningMessage)).ToArray();
            if (warningBatches.Length == 0 && Warnings.IsEmpty)
            {
                return;
            }

            summaryBuilder.Append("<br/>");
            summaryBuilder.Append("<b>Warnings:</b>");
            summaryBuilder.Append("<ul>");
            foreach (var warningBatch in warningBatches)
            {
                summaryBuilder.Append("<li>");
                summaryBuilder.Append(HttpUtility.HtmlEncode(warningBatch.Response!.WarningMessage));
                summaryBuilder.Append("</li>");
            }

            // The size check uses the builder's whole length, including any text that earlier
            // steps already wrote into it.
            if (IsSummaryToBig(summaryBuilder))
            {
                _isSummaryToBigAdded = true;
                summaryBuilder.Append("<li>... more warnings</li>");
            }
            else
            {
                foreach (var (contentReference, warnings) in Warnings)
                {
                    // Catches truncation set by the inner loop for the previous item. The outer
                    // loop ends only after that item's list element has been closed.
                    if (_isSummaryToBigAdded)
                    {
                        break;
                    }

                    if (IsSummaryToBig(summaryBuilder))
                    {
                        _isSummaryToBigAdded = true;
                        summaryBuilder.Append("<li>... more warnings</li>");
                        break;
                    }

                    summaryBuilder.Append("<li>");
                    summaryBuilder.Append(contentReference);
                    summaryBuilder.Append(": ");

                    for (var i = 0; i < warnings.Count; i++)
                    {
                        if (i > 0)
                        {
                            summaryBuilder.Append(", ");
                        }

                        // Truncating inside one item's messages writes the marker within the open
                        // list item, which is still closed below.
                        if (IsSummaryToBig(summaryBuilder))
                        {
                            _isSummaryToBigAdded = true;
                            summaryBuilder.Append("... more warnings");
                            break;
                        }

                        summaryBuilder.Append(warnings[i]);
                    }

                    summaryBuilder.Append("</li>");
                }
            }

            summaryBuilder.Append("</ul>");
        }

        private void AppendSummarySkippedItems(StringBuilder summaryBuilder)
        {
            // With nothing skipped and no unchanged items, the section is left out entirely.
            if (Skipped.IsEmpty && _notChangedCount == 0)
            {
                return;
            }

            summaryBuilder.Append("<br/>");
            summaryBuilder.Append("<b>Skipped items:</b>");
            summaryBuilder.Append("<ul>");

            // Unchanged items are reported only as a count. This line is written even when the
            // warnings section was truncated.
            if (_notChangedCount > 0)
            {
                summaryBuilder.Append("<li>")
                    .Append(_notChangedCount)
                    .Append(" items skipped since they haven't changed since last sync.")
                    .Append("</li>");
            }

            // When the warnings already overflowed, the individual skipped entries are replaced by
            // one marker without measuring the builder again.
            if (_isSummaryToBigAdded == true)
            {
                summaryBuilder.Append("<li>... more skipped items</li>");
                summaryBuilder.Append("</ul>");
                return;
            }

            foreach (var (contentReference, message) in Skipped)
            {
                if (_isSummaryToBigAdded)
                {
                    break;
                }

                if (IsSummaryToBig(summaryBuilder))
                {
                    _isSummaryToBigAdded = true;
                    summaryBuilder.Append("<li>... more skipped items</li>");
                    break;
                }

                summaryBuilder
                    .Append("<li>")
                    .Append(contentReference)
                    .Append(": Skipped due to ")
                    .Append(message)
                    .Append("</li>");
            }

            summaryBuilder.Append("</ul>");
        }

        public override void AppendStepStatus(StringBuilder statusBuilder)
        {
            // NotStarted, Completed, Failed and Canceled give fixed text, and any other status
            // appends nothing.
            switch (Status)
            {
                case GraphSynchronizationStepStatus.NotStarted:
                    statusBuilder.Append("Start sending content items...");
                    break;
                case GraphSynchronizationStepStatus.Running:
                    // Running totals are recomputed from the batches on each call, so they grow as
                    // batches are added and receive responses.
                    statusBuilder
                        .Append("Sending content items... Sent: ")
                        .Append(Batches.Sum(x => x.Size))
                        .Append(" • Failed: ")
                        .Append(Batches
                            .Where(x => x.Response?.Result == Result.GeneralError)
                            .Sum(x => x.Size))
                        .Append(" • Skipped: ")
                        .Append(Skipped?.Count ?? _notChangedCount);
                    break;
                case GraphSynchronizationStepStatus.Completed:
                    statusBuilder.Append("Sending content items completed.");
                    break;
                case GraphSynchronizationStepStatus.Failed:
                    statusBuilder.Append("Sending content items completed with errors.");
                    break;
                case GraphSynchronizationStepStatus.Canceled:
                    statusBuilder.Append("Sending content items was canceled.");
                    break;
            }
        }
    }
}
