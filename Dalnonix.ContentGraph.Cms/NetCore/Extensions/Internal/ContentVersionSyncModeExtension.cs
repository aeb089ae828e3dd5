/*
 * Decides from the sync mode whether drafts are synchronized and which version statuses qualify.
 */
using EPiServer.Core;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

public static class ContentVersionSyncModeExtension
{
    /// <summary>
    /// True for All and DraftAndPublishedOnly; PublishedOnly and any other mode return false.
    /// </summary>
    public static bool IsSyncDraft(this ContentVersionSyncMode contentVersionSyncMode)
    {
        return
            contentVersionSyncMode == ContentVersionSyncMode.All ||
            contentVersionSyncMode == ContentVersionSyncMode.DraftAndPublishedOnly;
    }

    public static bool IsStatusSupported(this ContentVersionSyncMode contentVersionSyncMode, VersionStatus status)
    {
        return contentVersionSyncMode.GetSupportedVersion().Contains(status);
    }

    /// <summary>
    /// PublishedOnly admits only Published. A mode not listed gets an empty set, so
    /// IsStatusSupported returns false for every status. These two sets are built anew on each
    /// call.
    /// </summary>
    private static IReadOnlySet<VersionStatus> GetSupportedVersion(this ContentVersionSyncMode contentVersionSyncMode)
    {
        return contentVersionSyncMode switch
        {
            ContentVersionSyncMode.All => Constants.SupportedAllVersionStatuses,
            ContentVersionSyncMode.DraftAndPublishedOnly => Constants.SupportedPublishedAndDraftVersionStatuses,
            ContentVersionSyncMode.PublishedOnly => new HashSet<VersionStatus>
            {
                VersionStatus.Published
            },
            _ => new HashSet<VersionStatus>(),
        };
    }
}
