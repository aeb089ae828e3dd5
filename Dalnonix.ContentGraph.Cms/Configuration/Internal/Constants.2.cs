/*
 * Shared names and values for building graph documents: reserved field names, suffixes added to
 * property keys, schedule-job polling intervals, and content version statuses grouped as draft,
 * draft plus published, and all.
 */
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Configuration.Internal;

internal static class Constants
{
    public const string TypeName = "__typename";
    public const string RBAC = "_rbac";
    public const string RolesWithReadAccess = "RolesWithReadAccess";
    public const string UsersWithReadAccess = "UsersWithReadAccess";

    public const string SearchModelSuffix = "Search";
    /// <summary>
    /// These suffix strings equal the literals PropertyTransformer appends to property keys: "$$"
    /// before a type suffix, then "___skip" or "___searchable".
    /// </summary>
    public const string SearchableSuffix = "___searchable";
    public const string SkipSuffix = "___skip";
    public const string DollarDollar = "$$";

    public const string ExtractedDataKey = "Content";
    public const string CGProxyAuthPolicyName = "CGProxyAuthPolicy";

    public const int DefaultExpandLevel = 1;
    public static class ScheduleJob
    {
        /// <summary>
        /// ScheduleJobSettings in QueryOptions takes these two intervals as its defaults.
        /// </summary>
        public static readonly TimeSpan CheckStatusInterval = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan CheckStatusSleepOnFailure = TimeSpan.FromSeconds(15);
    }

    public static class ContentType
    {
        public const string IContent = "IContent";
        public const string Content = "Content";
    }

    public static class GraphType
    {
        public const string String = "String";
        public const string Json = "JSON";
    }

    public static class PropertyKey
    {
        public const string Html = "Html";
        public const string Structure = "Structure";
    }

    /// <summary>
    /// ReservedNames holds four entries; UnderscoreReservedFields below is the two of them that
    /// start with an underscore, "__typename" and "_rbac".
    /// </summary>
    public static readonly string[] ReservedNames = new[] { Constants.TypeName, Constants.RolesWithReadAccess, Constants.UsersWithReadAccess, RBAC };
    public static readonly string[] UnderscoreReservedFields = new[] { Constants.TypeName, RBAC };

    /// <summary>
    /// Five draft statuses; both sets below are built from this one, so a status added here is
    /// added to both.
    /// </summary>
    public static readonly HashSet<VersionStatus> SupportedDraftVersionStatuses = new() { VersionStatus.CheckedOut, VersionStatus.Rejected, VersionStatus.AwaitingApproval, VersionStatus.CheckedIn, VersionStatus.DelayedPublish };
    /// <summary>
    /// Seven statuses: the five drafts plus Published and PreviouslyPublished.
    /// </summary>
    public static readonly HashSet<VersionStatus> SupportedAllVersionStatuses = new HashSet<VersionStatus>(SupportedDraftVersionStatuses.Concat(new[] { VersionStatus.Published, VersionStatus.PreviouslyPublished }));
    /// <summary>
    /// Six statuses: the five drafts plus Published, leaving out PreviouslyPublished.
    /// </summary>
    public static readonly HashSet<VersionStatus> SupportedPublishedAndDraftVersionStatuses = new HashSet<VersionStatus>(SupportedDraftVersionStatuses.Concat(new[] { VersionStatus.Published }));
}
