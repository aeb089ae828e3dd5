/*
 * Defines the version sync mode enum and QueryOptions. QueryOptions holds the GraphQL service
 * address and keys, include and exclude rules, batch and size limits, parallelism, media
 * extraction, schema generation switches and scheduled job settings. Each setting has a default in
 * its property initializer, so a new instance works without any configuration.
 */
using Dalnonix.ContentGraph.Cms.Models;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Models;
using System;

namespace Dalnonix.ContentGraph.Cms.Configuration
{
    public enum ContentVersionSyncMode
    {
        /// <summary>
        /// Includes only publish version of a content
        /// </summary>
        PublishedOnly,
        /// <summary>
        /// Includes both draft and publish versions of a content (within each language)
        /// </summary>
        DraftAndPublishedOnly,
        /// <summary>
        /// Includes all content versions of a content
        /// </summary>
        All
    }

    /// <summary>
    /// Contains the settings needed to synchronize/query to/from GraphQL compliant layer.
    /// </summary>
    /// <remarks>
    /// Options can also be initialized if programmatically.
    /// App.config and Web.config are entirely optional.
    /// </remarks>
    [Options]
    public class QueryOptions
    {
        /// <summary>
        /// This is the gateway address used when configuration supplies none.
        /// </summary>
        public string GatewayAddress { get; set; } = "https://cg.dalnonix.com";

        /// <summary>
        /// AppKey, Secret and SingleKey all default to empty strings, not null.
        /// </summary>
        public string AppKey { get; set; } = "";

        // Note: This is only used for header propagation. It's not to be used in any way by the ICGClient. It doesn't involve signing nor verifying.
        public string Secret { get; set; } = "";

        public string SingleKey { get; set; } = "";

        /// <summary>
        /// Include and Exclude are get-only and created once per instance, so they can be changed
        /// in place but never replaced.
        /// </summary>
        public IncludeContent Include { get; } = new IncludeContent();

        public BlockContent Exclude { get; } = new BlockContent();

        public bool AllowSendingLog { get; set; } = true;

        /// <summary>
        /// Sync and log sending are both on by default and must be turned off explicitly.
        /// </summary>
        public bool SynchronizationEnabled { get; set; } = true;

        /// <summary>
        /// Defines which content draft versions should be returned.
        /// DraftAndPublishedOnly by default
        /// </summary>
        public ContentVersionSyncMode ContentVersionSyncMode { get; set; } = ContentVersionSyncMode.DraftAndPublishedOnly;

        /// <summary>
        /// Whether drafts are synchronized, as ContentVersionSyncMode says.
        /// </summary>
        public bool AllowSyncDraftContent => Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal.ContentVersionSyncModeExtension.IsSyncDraft(ContentVersionSyncMode);

        /// <summary>
        /// Maximum size of bulk document, if, e.g. number of content to send hits this limit, then a new bulk document is created. Adjustment will be required to play well with Cloudflare's free BOT protection.
        /// </summary>
        public int MaxBulkDocumentSizeBytes { get; set; } = 25 * 1024 * 1024; // 26,214,400 bytes

        /// <summary>
        /// This is separate from EventIndexingOptions.MaxBatchSize; both default to 100 and are set
        /// independently.
        /// </summary>
        public int MaxBatchSize { get; set; } = 100;

        public int MaxConnectionsPerServer { get; set; } = 128;

        public ContentGraphEvents Events { get; set; } = new ContentGraphEvents();

        public bool EnableSynchronizeMenu { get; set; } = true;

        public int SearchableSuffixMaxDepth { get; set; } = 30;

        /// <summary>
        /// This property is internal. ConfigureScheduleJob sets its values through a Configure
        /// callback.
        /// </summary>
        internal ScheduleJobSettings ScheduleJob { get; set; } = new ScheduleJobSettings();

        public bool ExtractMedia { get; set; } = true;

        /// <summary>
        /// 1048576 bytes is 1024 × 1024, so the default is 1 MiB.
        /// </summary>
        public int MaxAllowedExtractionSizeBytes { get; set; } = 1048576;

        public int MaxDegreeOfParallelism { get; set; } = 3;

        public int MaxItemSendingDocService { get; set; } = 20;

        [Obsolete("This setting is no longer used.")]
        public int MinItemSendingEventHub { get; set; } = 100;

        public ExpandContentLevel ExpandLevel { get; set; } = new();

        /// <summary>
        /// The maximum age of unprocessed delta sync job activities in CMS database, it should be more than <see cref="ExpandLevel"/>. Defaults to 2 days
        /// </summary>
        public TimeSpan DeltaSyncActivitiesMaxAge { get; set; } = TimeSpan.FromDays(2);

        /// <summary>
        /// Whether the Assets section only shows content that is descendants of the start page of the current site
        /// </summary>
        public bool ScopeAssetsSearchToCurrentSite { get; set; } = true;

        [Obsolete("This options is no longer used in CMS for event indexing and will be removed in future versions.")]
        public int BufferedIndexingGracePeriod { get; set; }

        /// <summary>
        /// Every switch from here to the end of the class defaults to false, so each behaviour
        /// stays off until it is enabled.
        /// </summary>
        public bool IncludeInheritanceInContentType { get; set; } = false;

        public bool OnlySyncContentTypesInWhitelistToSchema { get; set; } = false;

        public bool SyncReferencingContents { get; set; } = false;

        public bool UseDateTimeGQLType { get; set; } = false;

        public bool UseBooleanGQLType { get; set; } = false;

        public bool PreventFieldCollision { get; set; } = false;

        public bool RichTextStructAsJson { get; set; } = false;

        public bool MarkRequiredPropertiesToGraph { get; set; } = false;

        internal bool EnableContentStats { get; set; } = false;

        public bool FailContentTypeSerializationAtPropertyTypeIssue { get; set; } = false;

        public bool ForceHttp2 { get; set; } = false;

        public bool IncludeExpiredContentInEditorSearch { get; set; } = false;

        /// <summary>
        /// MemberwiseClone copies each field. Strings, numbers, enums and TimeSpans become
        /// independent in the copy, but Include, Exclude, Events, ExpandLevel and ScheduleJob still
        /// refer to the original objects, so changing them through the clone changes the original
        /// too.
        /// </summary>
        public QueryOptions ShallowClone()
        {
            return (QueryOptions)this.MemberwiseClone();
        }
    }
}
