/*
 * Runs the content indexing service as a stoppable daily scheduled job. Execute starts indexing
 * synchronously and checks the stop flag once, after Start returns. It then sends the indexing
 * result, fails the job if any item failed, and otherwise returns a completion message with an
 * optional journal link.
 */
using System;
using System.Linq;
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Synchronizer.Services;

namespace Dalnonix.Query.Synchronizer.Job
{
    [ScheduledPlugIn(DisplayName = "Content indexing job",
        Description = "Specify whenever synchronizing all content type metadata to Gateway",
        // runs once per day
        IntervalLength = 1,
        IntervalType = ScheduledIntervalType.Days)]
    [ServiceConfiguration]
    public class ContentIndexingJob : ScheduledJobBase
    {
        private bool _stopSignaled;
        private IContentIndexingJobService _indexingJobService;

        /// <summary>
        /// The scheduler uses this constructor; the service comes from the service locator.
        /// </summary>
        public ContentIndexingJob() : this(ServiceLocator.Current.GetInstance<IContentIndexingJobService>())
        {
        }

        public ContentIndexingJob(IContentIndexingJobService indexingJobService)
        {
            IsStoppable = true;
            _indexingJobService = indexingJobService;
        }

        public override void Stop()
        {
            // Only sets the flag, and Execute reads it only after indexing has finished.
            _stopSignaled = true;
        }

        public override string Execute()
        {
            OnStatusChanged($"Starting execution of {GetType()}");
            var response = _indexingJobService.Start();

            //For long running jobs periodically check if stop is signaled and if so stop execution
            if (_stopSignaled)
            {
                return "Stop of job was called";
            }

            // get log url
            var getLogUrl = _indexingJobService.SendIndexingJobResult(response);

            // If there is any content that is not been indexing
            if (response != null && response.Any(t => t.Result == Result.Failed))
            {
                // A null Error contributes an empty string; two failures with messages "A" and "B"
                // produce "A, B".
                var ex = response.Where(t => t.Result == Result.Failed).Select(i => i.Error?.Message ?? "")
                    .ToList();
                var contentIds = string.Join(", ", ex);
                throw new Exception(
                    $"There's an issue during contents are being indexed: {contentIds}. (see log for more information)");
            }

            // Blocks the job thread until the log identifier arrives; a null or empty value omits
            // the Details link.
            var logUrl = getLogUrl.GetAwaiter().GetResult();

            return string.IsNullOrEmpty(logUrl)
                ? "Content indexing job run completely!"
                : $"Content indexing job run completely! <a href='/episerver/journal/status?jobId={logUrl}' target='_blank'>Details</a>";
        }
    }
}
