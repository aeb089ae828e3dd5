/*
 * A scheduled job that starts the content-type sync service and reports completion. A stop request
 * is checked only after that call returns.
 */
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Synchronizer.Services;

namespace Dalnonix.Query.Synchronizer.Job
{
    /// <summary>
    /// No interval is set, so this attribute gives the job no default schedule.
    /// </summary>
    [ScheduledPlugIn(DisplayName = "Content type indexing job", 
        Description = "Specify whenever synchronizing all content on the site to Gateway",
        SortIndex = -1)]
    public class ContentTypeIndexingJob : ScheduledJobBase
    {
        /// <summary>
        /// Set by Stop; it is read only after Start finishes, so it cannot interrupt a pass.
        /// </summary>
        private bool _stopSignaled;
        private IContentTypeIndexingJobService _contentTypeIndexingJobService;

        public ContentTypeIndexingJob()
            : this(ServiceLocator.Current.GetInstance<IContentTypeIndexingJobService>())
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
            OnStatusChanged(string.Format("Starting execution of {0}", GetType()));

            // Any return value is discarded, so this job reports completion even if the sync had
            // problems.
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
