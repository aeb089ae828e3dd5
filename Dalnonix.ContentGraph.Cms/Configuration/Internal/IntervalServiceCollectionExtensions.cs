/*
 * Registers an options callback that writes the given intervals and wait flag into
 * QueryOptions.ScheduleJob, so host code can set these internal settings. The callback runs when
 * QueryOptions is built, in registration order with other Configure calls, so a later Configure
 * that sets the same ScheduleJob properties overrides these values. JobStatusReportInterval is not
 * set here and keeps its default.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.ContentGraph.Cms.Configuration.Internal
{
    /// <summary>
    /// Extension methods to register gather sync build job intervals
    /// </summary>
    public static class IntervalServiceCollectionExtensions
    {
        /// <summary>
        /// Configures the schedule job settings
        /// </summary>
        /// <param name="checkStatusInterval">The interval to check job status in the cloud after it's scheduled, also used as the loop waiting interval until job gets completed/cancelled on CMS side, <see cref="ScheduleJobSettings.CheckStatusInterval"/></param>
        /// <param name="checkStatusSleepOnFailure">When checking the job status fails with exception, how long to wait before next attempt, <see cref="ScheduleJobSettings.CheckStatusSleepOnFailure"/></param>
        /// <param name="waitUntilFinalResult">Whether CMS should wait until job completes or cancels, <see cref="ScheduleJobSettings.WaitUntilFinalResult"/></param>
        public static IServiceCollection ConfigureScheduleJob(this IServiceCollection services, TimeSpan checkStatusInterval, TimeSpan checkStatusSleepOnFailure, bool waitUntilFinalResult = true)
        {
            // Returns the service collection from Configure so registration calls can be chained.
            return services.Configure<QueryOptions>(ops =>
            {
                ops.ScheduleJob.CheckStatusInterval = checkStatusInterval;
                ops.ScheduleJob.CheckStatusSleepOnFailure = checkStatusSleepOnFailure;
                ops.ScheduleJob.WaitUntilFinalResult = waitUntilFinalResult;
            });

        }
    }
}
