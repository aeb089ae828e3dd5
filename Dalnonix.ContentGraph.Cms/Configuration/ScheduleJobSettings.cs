using Dalnonix.ContentGraph.Cms.Configuration.Internal;
using System;

namespace Dalnonix.ContentGraph.Cms.Configuration
{
    /// <summary>
    /// Settings of ScheduleJob in CMS Gather Sync. These settings are static and never changed after app loads, to ensure that scheduled job behaves consistantly.
    /// <br/>
    /// Setting values can be overriden in configuration
    /// </summary>
    internal class ScheduleJobSettings
    {
        /// <summary>
        /// Whether CMS job activity should wait until result is obtained. True, by default
        /// </summary>
        public bool WaitUntilFinalResult { get; set; } = true;
        
        /// <summary>
        /// The interval to check job status in the cloud after it's scheduled, also used as the loop waiting interval until job gets completed/cancelled on CMS side, default: 60 seconds
        /// </summary>
        public TimeSpan CheckStatusInterval { get; set; } = Constants.ScheduleJob.CheckStatusInterval;

        /// <summary>
        /// When checking the job status fails with exception, how long to wait before next attempt, default: 15 seconds
        /// </summary>
        public TimeSpan CheckStatusSleepOnFailure { get; set; } = Constants.ScheduleJob.CheckStatusSleepOnFailure;

        /// <summary>
        /// How frequently should report current job status in CMS job result message, default: 20 seconds
        /// </summary>
        public TimeSpan JobStatusReportInterval { get; set; } = Constants.ScheduleJob.JobStatusReportInterval;
   }
}
