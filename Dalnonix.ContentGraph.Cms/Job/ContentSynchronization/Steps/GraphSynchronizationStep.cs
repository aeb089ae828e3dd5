/*
 * Base for the synchronization steps: it tracks each step's status and running time and supplies
 * the shared header prefix and size check used by the summaries. StartExecution and StopExecution
 * drive the status and a Stopwatch, whose elapsed time appears in each summary header.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps
{
    internal abstract class GraphSynchronizationStep
    {
        public GraphSynchronizationStepStatus Status { get; set; }

        protected Stopwatch Stopwatch { get; } = new Stopwatch();

        /// <summary>
        /// Only a NotStarted step starts, so repeated calls leave the status and timer untouched.
        /// </summary>
        public virtual void StartExecution()
        {
            if (Status != GraphSynchronizationStepStatus.NotStarted)
            {
                return;
            }

            Stopwatch.Restart();
            Status = GraphSynchronizationStepStatus.Running;
        }

        public virtual void StopExecution(GraphSynchronizationStepStatus status)
        {
            // Returns early only when the step is not Running while its timer is still running.
            // Otherwise it stops the timer and records the given status.
            if (Status != GraphSynchronizationStepStatus.Running && Stopwatch.IsRunning)
            {
                return;
            }

            Stopwatch.Stop();

            Status = status;
        }

        public abstract void AppendStepStatus(StringBuilder statusBuilder);

        public abstract void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps);

        public virtual void AppendStepNumberAndRunningTime(StringBuilder sb, int stepNumber, int totalSteps)
        {
            // Step 2 of 3 after 75 seconds writes "[2/3] (00:01:15) ".
            sb.Append('[').Append(stepNumber).Append('/')
                .Append(totalSteps).Append(']').Append(' ');
            AppendRunningTime(sb);

            sb.Append(' ');
        }

        private void AppendRunningTime(StringBuilder sb)
        {
            sb.Append('(');
            // hh is the hours component without days, so a run of 25 hours shows as 01:00:00.
            sb.Append(Stopwatch.Elapsed.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture));
            sb.Append(')');
        }

        /// <summary>
        /// True only when the builder holds more than limit characters, 3500 by default, counting
        /// all text already in it.
        /// </summary>
        protected static bool IsSummaryToBig(StringBuilder summaryBuilder, int limit = 3500)
        {
            return summaryBuilder.Length > limit;
        }
    }
}
