/*
 * Classifies what triggered a sync by searching the text of the current call stack for the CMS
 * editing UI's REST namespace or for the delayed publish job's full type name.
 */
using EPiServer.Util;
using System;
using System.Diagnostics;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal sealed class SyncEndpointEvaluator : ISyncEndpointEvaluator
    {
        private static readonly string DelayedPublishJobType = typeof(DelayedPublishJob).FullName;

        /// <summary>
        /// Treats both UI and delayed-publish triggers as direct syncs, and any other source as not
        /// direct.
        /// </summary>
        [Obsolete("Use GetSource method instead.")]
        public bool ShouldSyncDirectlyToSearchEngine() =>
            GetSource() switch
            {
                SynchronizationEndpointSource.Ui => true,
                SynchronizationEndpointSource.DelayedPublishJob => true,
                _ => false,
            };

        [Obsolete("Use GetSource method instead.")]
        public bool IsFromUI() => GetSource() == SynchronizationEndpointSource.Ui;

        /// <summary>
        /// The UI check runs first, so a stack containing both markers is reported as Ui. A stack
        /// with neither marker is Other.
        /// </summary>
        public SynchronizationEndpointSource GetSource()
        {
            var stackTrace = GetStackTrace();
            return IsFromUi(stackTrace)
                ? SynchronizationEndpointSource.Ui
                : IsFromDelayedPublishJob(stackTrace)
                    ? SynchronizationEndpointSource.DelayedPublishJob
                    : SynchronizationEndpointSource.Other;
        }

        internal static bool IsFromUi(string stackTrace)
        {
            return stackTrace.Contains("EPiServer.Cms.Shell.UI.Rest.Internal");
        }

        internal static bool IsFromDelayedPublishJob(string stackTrace)
        {
            return stackTrace.Contains(DelayedPublishJobType);
        }

        /// <summary>
        /// Skipping two frames leaves out GetStackTrace and GetSource, and false omits file and
        /// line information.
        /// </summary>
        private static string GetStackTrace()
        {
            return new StackTrace(2, false).ToString();
        }
    }
}
