/*
 * Settings for connecting to and syncing with the content graph gateway, registered as an options
 * class; ScheduleJobSettings holds internal polling defaults taken from Constants. ShallowClone
 * gives a copy whose scalar settings can change independently while nested objects stay shared.
 */
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Models;
using System;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;

namespace Dalnonix.ContentGraph.Cms.Configuration;

[Options]
public class QueryOptions
{
    public string GatewayAddress { get; set; } = "https://cg.dalnonix.com";
    public string AppKey { get; set; } = "";
    public string Secret { get; set; } = "";
    public string SingleKey { get; set; } = "";

    /// <summary>
    /// Include and Exclude have no setter, so configuration can only change their contents, never
    /// replace the objects.
    /// </summary>
    public IncludeContent Include { get; } = new();
    public BlockContent Exclude { get; } = new();

    public bool AllowSendingLog { get; set; } = true;
    public bool SynchronizationEnabled { get; set; } = true;
    public ContentVersionSyncMode ContentVersionSyncMode { get; set; } = ContentVersionSyncMode.DraftAndPublishedOnly;
    public bool OnlySyncContentTypesInWhitelistToSchema { get; set; } = false;
    /// <summary>
    /// 26214400 bytes is 25 × 1024 × 1024.
    /// </summary>
    public int MaxBulkDocumentSizeBytes { get; set; } = 26214400;
    public int MaxBatchSize { get; set; } = 300;
    public bool IncludeInheritanceInContentType { get; set; } = false;
    public bool SyncReferencingContents { get; set; } = false;

    public ContentGraphEvents Events { get; set; } = new ContentGraphEvents();

    public bool EnableSynchronizeMenu { get; set; } = true;
    public int SearchableSuffixMaxDepth { get; set; } = 30;

    /// <summary>
    /// Internal, so only this assembly can change how schedule jobs wait for results; the intervals
    /// default to 60 and 15 seconds from Constants.ScheduleJob.
    /// </summary>
    internal ScheduleJobSettings ScheduleJob { get; set; } = new ScheduleJobSettings();
    public bool ExtractMedia { get; set; } = true;
    public int MaxAllowedExtractionSizeBytes { get; set; } = 1000000;
    public int MaxDegreeOfParallelism { get; set; } = 10;
    [Obsolete("Preview tokens are turned on via EPiServer.Web.UIOptions.UsePreviewTokens")]
    public bool EnablePreviewTokens { get; set; }
    public int BufferedIndexingGracePeriod { get; set; } = 0;
    public bool UseDateTimeGQLType { get; set; } = false;
    public bool PreventFieldCollision { get; set; } = false;
    public bool RichTextStructAsJson { get; set; } = false;

    /// <summary>
    /// MemberwiseClone copies fields one by one, so Include, Exclude, Events and ScheduleJob are
    /// the same objects in both copies; changing them through the clone changes the original too.
    /// </summary>
    public QueryOptions ShallowClone()
    {
        return (QueryOptions)this.MemberwiseClone();
    }
}

internal class ScheduleJobSettings
{
    public bool WaitUntilFinalResult { get; set; } = true;
    public TimeSpan CheckStatusInterval { get; set; } = Constants.ScheduleJob.CheckStatusInterval;
    public TimeSpan CheckStatusSleepOnFailure { get; set; } = Constants.ScheduleJob.CheckStatusSleepOnFailure;
}
