using System.Collections.Generic;
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal
{
	/// <summary>
	/// Content version sync mode extensions.
	/// </summary>
	public static class ContentVersionSyncModeExtension
	{
		/// <summary>
		/// Determines if the sync mode synchronizes draft versions.
		/// </summary>
		/// <param name="contentVersionSyncMode">the synchronization mode</param>
		/// <returns>
		/// Returns true if the synchronization mode synchronizes draft versions
		/// </returns>
		public static bool IsSyncDraft(this ContentVersionSyncMode contentVersionSyncMode) =>
			contentVersionSyncMode == ContentVersionSyncMode.All ||
			contentVersionSyncMode == ContentVersionSyncMode.DraftAndPublishedOnly;

		/// <summary>
		/// Determines if the sync mode supports a certain type of version status.
		/// </summary>
		/// <param name="contentVersionSyncMode">the synchronization mode</param>
		/// <param name="status">a version status</param>
		/// <returns>
		/// Returns true if the synchronization supports the version status
		/// </returns>
		public static bool IsStatusSupported(this ContentVersionSyncMode contentVersionSyncMode, VersionStatus status) =>
			contentVersionSyncMode.GetSupportedVersion().Contains(status);

		/// <summary>
		/// Gets the supported version statuses for a specified synchronization mode.
		/// </summary>
		/// <param name="contentVersionSyncMode">the synchronization mode</param>
		/// <returns>
		/// Returns a hashset of the default supported version statuses
		/// </returns>
		private static HashSet<VersionStatus> GetSupportedVersion(this ContentVersionSyncMode contentVersionSyncMode)
		{
			// Unknown modes give an empty set, so IsStatusSupported is false for every status.
			switch (contentVersionSyncMode)
			{
				case ContentVersionSyncMode.All:
					return Constants.SupportedAllVersionStatuses;
				case ContentVersionSyncMode.DraftAndPublishedOnly:
					return Constants.SupportedPublishedAndDraftVersionStatuses;
				case ContentVersionSyncMode.PublishedOnly:
					// A new set is built on each call for PublishedOnly, while the other modes
					// return shared sets that callers must not change.
					return new HashSet<VersionStatus> { VersionStatus.Published };
				default:
					return new HashSet<VersionStatus>();
			}
		}
	}
}
