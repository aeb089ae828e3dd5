/*
 * Collects the shared field names, suffixes, limits, default base types, reserved name lists and
 * version status sets used across the add-on. The reserved lists are built from the other
 * constants, so changing a constant's value updates every list that includes it. The status sets
 * are layered: the draft set is the base, the published-and-draft set adds Published, and the
 * all-versions set adds Published and PreviouslyPublished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Configuration.Internal
{
    internal static class Constants
    {
        public const string ConcreteType = "_concreteType";

        public const string TypeName = "__typename";

        public const string RBAC = "_rbac";

        public const string RolesWithReadAccess = "RolesWithReadAccess";
        public const string UsersWithReadAccess = "UsersWithReadAccess";

        /// <summary>
        /// The locale value that represents all locales as sent from the client.
        /// </summary>
        internal const string NeutralLocale = "NEUTRAL";

        public const string SortOrder = "_sortOrder";

        public const int MaxSortIndex = 10000;

        public const int MaxLevelsOfReferencingContents = 3;

        public const string SearchModelSuffix = "Search";

        public const string SearchableSuffix = "___searchable";

        public const string SkipSuffix = "___skip";

        public const string DollarDollar = "$$";

        public const string ExtractedDataKey = "Content";

        /// <summary>
        /// Returns a new array on each call, so a caller can change it without affecting other
        /// callers.
        /// </summary>
        public static string[] GetDefaultSupportedContentBaseTypes()
        {
            return new[]
            {
                "Page",
                "Media",
                "Image",
                "Video",
                "Block",
                "Catalog",
                "Node",
                "Product",
                "Variation",
                "Bundle",
                "Package"
            };
        }

        /// <summary>
        /// ReservedNames covers the type name and the access-control field names.
        /// UnderscoreReservedFields holds only the two of these whose values begin with
        /// underscores.
        /// </summary>
        public static readonly string[] ReservedNames =
        {
            TypeName,
            RolesWithReadAccess,
            UsersWithReadAccess,
            RBAC
        };

        public static readonly string[] UnderscoreReservedFields =
        {
            Constants.TypeName,
            Constants.RBAC
        };

        /// <summary>
        /// The ReadOnlyCollection wrapper makes Add, Remove and index assignment throw
        /// NotSupportedException.
        /// </summary>
        public static readonly IList<string> IContentFieldNames = new ReadOnlyCollection<string>(
            ["ContentLink", "Name", "Language", "ExistingLanguages", "MasterLanguage", "ContentType", "ParentLink", "RouteSegment", "Url", "Changed", "Created", "StartPublish", "StopPublish", "Saved", "Status"]);

        /// <summary>
        /// Joins the eight extra names with the fifteen IContentFieldNames into a list of 23
        /// entries, so every IContent field name is reserved too. Static initializers run in text
        /// order, so IContentFieldNames must stay declared above this line or Concat receives null.
        /// </summary>
        public static readonly IList<string> ReservedFieldNames = new ReadOnlyCollection<string>(
            new[] { "Category", "Ancestors", "IsCommonDraft", "RelativePath", "Shortcut", "SimpleAddress", ConcreteType, "SiteId" }
            .Concat(IContentFieldNames).ToList());

        public static readonly HashSet<EPiServer.Core.VersionStatus> SupportedDraftVersionStatuses =
            [
                EPiServer.Core.VersionStatus.CheckedOut,
                EPiServer.Core.VersionStatus.Rejected,
                EPiServer.Core.VersionStatus.AwaitingApproval,
                EPiServer.Core.VersionStatus.CheckedIn,
                EPiServer.Core.VersionStatus.DelayedPublish
            ];

        /// <summary>
        /// Both of the following sets spread SupportedDraftVersionStatuses, which must stay
        /// declared above them so that it is initialised first.
        /// </summary>
        public static readonly HashSet<EPiServer.Core.VersionStatus> SupportedAllVersionStatuses =
            [.. SupportedDraftVersionStatuses,
                EPiServer.Core.VersionStatus.Published,
                EPiServer.Core.VersionStatus.PreviouslyPublished];

        public static readonly HashSet<EPiServer.Core.VersionStatus> SupportedPublishedAndDraftVersionStatuses =
            [.. SupportedDraftVersionStatuses,
            EPiServer.Core.VersionStatus.Published];

        /// <summary>
        /// These are the defaults ScheduleJobSettings starts from: a 60-second status check, a
        /// 15-second wait after a failed check and a 20-second status report interval.
        /// </summary>
        public static class ScheduleJob
        {
            public static readonly TimeSpan CheckStatusInterval = TimeSpan.FromSeconds(60);
            public static readonly TimeSpan CheckStatusSleepOnFailure = TimeSpan.FromSeconds(15);
            public static readonly TimeSpan JobStatusReportInterval = TimeSpan.FromSeconds(20);
        }

        public static class ContentType
        {
            public const string Content = "Content";
            public const string IContent = "IContent";
        }

        public static class PropertyKey
        {
            public const string Html = "Html";
            public const string Text = "Text";
            public const string Structure = "Structure";
        }

        public static class GraphType
        {
            public const string Json = "JSON";
            public const string String = "String";
        }
        internal const string RequestHeaderJobId = "og-job-id";

        /// <summary>
        /// The name of the gather sync job authentication policy. Purpose: access json download from scheduled job and proxyservice
        /// </summary>
        public const string CGProxyAuthPolicyName = "CGProxyAuthPolicy";
    }
}
