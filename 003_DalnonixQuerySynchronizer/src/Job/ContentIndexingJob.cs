/*
 * A scheduled job that runs one content-sync pass through the injected service and turns its
 * responses into a status message. It sends those responses back to the service and fails the run
 * with an exception if any response reports a failure. A stop request is checked only once, after
 * the whole pass returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;

using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Synchronizer.Services;

namespace Dalnonix.Query.Synchronizer.Job
{
    /// <summary>
    /// Scheduled hourly by default, and the schedule can be edited in admin.
    /// </summary>
    [ScheduledPlugIn(DisplayName = "Content indexing job",
        Description = "Specify whenever synchronizing all content type metadata to Gateway",
        IntervalLength = 1,
        IntervalType = ScheduledIntervalType.Hours)]
    [ServiceConfiguration]
    public class ContentIndexingJob : ScheduledJobBase
    {
        /// <summary>
        /// Set by Stop and read in Execute; the only check comes after Start returns, so a stop
        /// cannot cut a running pass short.
        /// </summary>
        private bool _stopSignaled;
        private IContentIndexingJobService _indexingJobService;

        /// <summary>
        /// The scheduler uses this parameterless constructor, which takes the service from the
        /// service locator.
        /// </summary>
        public ContentIndexingJob()
            : this(ServiceLocator.Current.GetInstance<IContentIndexingJobService>())
        {
        }

        public ContentIndexingJob(IContentIndexingJobService indexingJobService)
        {
            // Lets admins request a stop for this job.
            IsStoppable = true;
            _indexingJobService = indexingJobService;
        }

        public override void Stop()
        {

            _stopSignaled = true;
        }

        public override string Execute()
        {
            OnStatusChanged(string.Format("Starting execution of {0}", GetType()));
            IEnumerable<Response> responses = _indexingJobService.Start();

            //For long running jobs periodically check if stop is signaled and if so stop execution
            if (_stopSignaled)
            {
                return "Stop of job was called";
            }

            // The result task starts before failures are checked, and it is awaited only when no
            // failure was found.
            var jobIdTask = _indexingJobService.SendIndexingJobResult(responses);

            // A null response list skips the failure check entirely.
            if (responses != null)
            {
                if (responses.Any(t => t.Result == Result.Failure))
                {
                    var errors = new List<string>();
                    // A failure without an Error adds an empty entry. For example, errors
                    // "timeout" and null join to "timeout, ".
                    errors.AddRange(
                        responses.Where(t => t.Result == Result.Failure).Select(i => i.Error?.Message ?? "")
                    );

                    throw new Exception(string.Format("There's an issue during contents are being indexed: {0}. (see log for more information)", string.Join(", ", errors)));
                }
            }

            // Blocks until the send finishes and yields the job id.
            var jobId = jobIdTask.GetAwaiter().GetResult();

            // With no job id, a plain message is returned; otherwise the message links to that
            // job's status page.
            if (string.IsNullOrEmpty(jobId))
            {
                return "Content indexing job run completely!";
            }

            return string.Format("Content indexing job run completely! <a href='/episerver/journal/status?jobId={0}' target='_blank'>Details</a>", jobId);
        }
    }
}
