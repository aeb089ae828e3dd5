/*
 * Runs content type indexing as a stoppable daily scheduled job. Execute calls the service's Start
 * synchronously and ignores its return value. Stop only raises a flag, which is read once after
 * Start returns, so a stop changes just the message returned.
 */
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Services;

namespace Dalnonix.Query.Synchronizer.Job
{
    [ScheduledPlugIn(DisplayName = "Content type indexing job",
        Description = "Specify whenever synchronizing all content on the site to Gateway",
        // runs once per day
        IntervalLength = 1,
        IntervalType = ScheduledIntervalType.Days)]
    [ServiceConfiguration]
    public class ContentTypeIndexingJob : ScheduledJobBase
    {
        private bool _stopSignaled;
        private IContentTypeIndexingJobService _contentTypeIndexingJobService;

        /// <summary>
        /// The scheduler uses this parameterless constructor, which resolves the service from the
        /// service locator.
        /// </summary>
        public ContentTypeIndexingJob() : this(ServiceLocator.Current.GetInstance<IContentTypeIndexingJobService>())
        {
        }

        public ContentTypeIndexingJob(IContentTypeIndexingJobService contentTypeIndexingJobService)
        {
            IsStoppable = true;
            _contentTypeIndexingJobService = contentTypeIndexingJobService;
        }

        public override void Stop()
        {
            _stopSignaled = true;
        }

        public override string Execute()
        {
            OnStatusChanged($"Starting execution of {GetType()}");
            // Any exception thrown here propagates out of Execute and fails the job run.
            _contentTypeIndexingJobService.Start();

            //For long running jobs periodically check if stop is signaled and if so stop execution
            if (_stopSignaled)
            {
                return "Stop of job was called";
            }

            return "Content type indexing job run completely!";
        }
    }
}
