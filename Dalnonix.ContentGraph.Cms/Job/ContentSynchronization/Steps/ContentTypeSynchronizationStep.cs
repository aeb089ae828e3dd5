/*
 * Records the outcome of sending content types as a single request and renders it as a summary
 * line plus an HTML list of warnings and skipped types. Callers set the counts and the Response,
 * and add per-type warnings or skips. AppendStepSummary writes the header with the sent count, the
 * skips and any error or warning from the response, then the grouped list.
 */
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base.Api.Responses;
using System.Text;
using System.Web;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps
{
    internal sealed class ContentTypeSynchronizationStep : GraphSynchronizationStep
    {
        /// <summary>
        /// Created lazily on the first warning, so null means none were added.
        /// </summary>
        private List<(ContentType ContentType, string Message)>? Warnings { get; set; }

        private List<(ContentType ContentType, string Message)>? Skipped { get; set; }

        public int NumberOfContentTypes { get; set; }

        public int NumberOfLanguages { get; set; }

        /// <summary>
        /// Response of the content-type send. When it is null, the error and warning are left out
        /// of the header.
        /// </summary>
        public Response? Response { get; set; }

        /// <summary>
        /// ??= creates the target list on first use and reuses it afterwards. A type value other
        /// than Skipped or Warning adds nothing.
        /// </summary>
        public void AddContentTypeWarning(ContentType contentType, GraphSynchronizationErrorType type, string message)
        {
            List<(ContentType ContentType, string Message)> list;
            switch (type)
            {
                case GraphSynchronizationErrorType.Skipped:
                    list = Skipped ??= new List<(ContentType ContentType, string Message)>();
                    list.Add((ContentType: contentType, Message: message));
                    break;
                case GraphSynchronizationErrorType.Warning:
                    list = Warnings ??= new List<(ContentType ContentType, string Message)>();
                    list.Add((ContentType: contentType, Message: message));
                    break;
            }
        }

        public override void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps)
        {
            // A null Skipped list counts as zero.
            var skippedTypes = Skipped?.Count ?? 0;
            AppendSummaryHeader(summaryBuilder, stepNumber, totalSteps, skippedTypes);
            AppendSummaryWarnings(summaryBuilder);
        }

        private void AppendSummaryHeader(StringBuilder summaryBuilder, int stepNumber, int totalSteps, int skippedTypes)
        {
            AppendStepNumberAndRunningTime(summaryBuilder, stepNumber, totalSteps);

            // Sent shows NumberOfContentTypes as the caller set it, not a count of what was added
            // here.
            summaryBuilder
                .Append("Send content types | Sent: ")
                .Append(NumberOfContentTypes);

            if (skippedTypes > 0)
            {
                summaryBuilder
                    .Append(" • Skipped: ")
                    .Append(skippedTypes);
            }

            if (Response != null)
            {
                // Text is added only for a GeneralError with an error message or a Warning with a
                // warning message, and that message is HTML-encoded. Other results, or these
                // results without a message, add nothing.
                switch (Response.Result)
                {
                    case Result.GeneralError when Response.Error?.Message != null:
                        summaryBuilder
                            .Append(" • Error: ")
                            .Append(HttpUtility.HtmlEncode(Response.Error.Message));
                        break;
                    case Result.Warning when Response.WarningMessage != null:
                        summaryBuilder
                            .Append(" • Warning: ")
                            .Append(HttpUtility.HtmlEncode(Response.WarningMessage));
                        break;
                }
            }
        }

        private void AppendSummaryWarnings(StringBuilder summaryBuilder)
        {
            // The section appears when either list holds entries, and skipped types are listed
            // under the same Warnings heading.
            if (Warnings is { Count: > 0 } || Skipped is { Count: > 0 })
            {
                summaryBuilder.Append("<br/>");
                summaryBuilder.Append("<b>Warnings:</b>");
                summaryBuilder.Append("<ul>");

                // Grouping by message puts every type with the same message on one line: types A
                // and B both warned with "x" give "x : A, B". Each type shows its DisplayName, or
                // its Name when that is null.
                foreach (var warningGroup in (Warnings ?? Enumerable.Empty<(ContentType ContentType, string Message)>())
                             .GroupBy(w => w.Message))
                {
                    summaryBuilder
                        .Append("<li>")
                        .Append(warningGroup.Key)
                        .Append(" : ")
                        .AppendJoin(", ", warningGroup.Select(x => x.ContentType.DisplayName ?? x.ContentType.Name))
                        .Append("</li>");
                }

                // Skipped groups reverse the order, with the names first: "A, B: skipped due to
                // x".
                foreach (var skippedGroup in (Skipped ?? Enumerable.Empty<(ContentType ContentType, string Message)>())
                             .GroupBy(x => x.Message))
                {
                    summaryBuilder
                        .Append("<li>")
                        .AppendJoin(", ", skippedGroup.Select(x => x.ContentType.DisplayName ?? x.ContentType.Name))
                        .Append(": skipped due to ")
                        .Append(skippedGroup.Key)
                        .Append("</li>");
                }

                summaryBuilder.Append("</ul>");
            }
        }

        public override void AppendStepStatus(StringBuilder statusBuilder)
        {
            // Each message begins with a space, and an unknown status maps to an empty string.
            var statusMessage = Status switch
            {
                GraphSynchronizationStepStatus.NotStarted => " Start sending content types...",
                GraphSynchronizationStepStatus.Running => " Sending content types...",
                GraphSynchronizationStepStatus.Completed => " Sending content types completed.",
                GraphSynchronizationStepStatus.Failed => " Sending content types completed with errors.",
                GraphSynchronizationStepStatus.Canceled => " Sending content types was canceled.",
                _ => string.Empty,
            };

            statusBuilder.Append(statusMessage);
        }
    }
}
