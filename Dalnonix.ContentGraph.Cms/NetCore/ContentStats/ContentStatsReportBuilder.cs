/*
 * Builds a semicolon-separated CSV report of per-content sync statistics. SyncJobStats collects
 * one ContentStat per ContentReference in a concurrent dictionary.
 * ContentStatsReportBuilder.BuildCSV first enriches each collected entry by loading the content
 * and querying the content type repository, the reference resolver and the soft link repository.
 * It then writes one CSV row per entry. The ContentStat objects are changed in place, so the
 * enriched values are visible through the same SyncJobStats instance that was passed in.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Logging;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.ContentStats;

/// <summary>
/// Holds stats for single content
/// </summary>
internal sealed class ContentStat
{
    /// <summary>
    /// The reference is set once here and cannot be changed. Every other field keeps its default
    /// until it is filled in.
    /// </summary>
    public ContentStat(ContentReference contentRef)
    {
        ContentLink = contentRef;
    }

    public string ContentType { get; set; }
    public ContentReference ContentLink { get; }
    /// <summary>
    /// Id and WorkId are read from ContentLink on each access rather than stored, so they always
    /// match the reference.
    /// </summary>
    public int Id => ContentLink.ID;
    public int WorkId => ContentLink.WorkID;

    public string Name { get; set; }
    /// <summary>
    /// EnrichJobStats fills both counts from the resolver and the soft link repository; they stay
    /// zero until it runs.
    /// </summary>
    public int NumberOfReferencesToContent { get; set; }
    public int NumberOfLinksFromThisContent { get; set; }
    /// <summary>
    /// Keeps the enum default when the loaded content is not IVersionable.
    /// </summary>
    public VersionStatus Status { get; set; }
    public decimal JsonSize { get; set; }

    /// <summary>
    /// Serialization time in ms
    /// </summary>
    public long SerializationTime { get; set; }
    /// <summary>
    /// Stays null for content that is not ILocalizable, and string interpolation writes that as an
    /// empty CSV field.
    /// </summary>
    public string Language { get; set; }
}


/// <summary>
/// Builds content stats report using <see cref="SyncJobStats"/>
/// </summary>
internal class ContentStatsReportBuilder : IContentStatsReportBuilder
{
    private readonly IContentLoader _contentLoader;
    private readonly IContentSoftLinkRepository _contentSoftLinkRepo;
    private readonly IContentTypeRepository _contentTypeRepo;
    private readonly IReferenceResolver _referenceResolver;
    private readonly ILogger<ContentStatsReportBuilder> _logger;
    private readonly SyncJobStats _stats = new();

    public ContentStatsReportBuilder(IContentLoader contentLoader,
                              IContentSoftLinkRepository contentSoftLinkRepo,
                              IContentTypeRepository contentTypeRepo,
                              IReferenceResolver referenceResolver, ILogger<ContentStatsReportBuilder> logger)
    {
        _contentLoader = contentLoader;
        _contentSoftLinkRepo = contentSoftLinkRepo;
        _contentTypeRepo = contentTypeRepo;
        _referenceResolver = referenceResolver;
        _logger = logger;
    }

    /// <summary>
    /// Enrichment runs before saving because SaveCSV writes the Name, ContentType, Status, Language
    /// and count fields that EnrichJobStats fills. An exception thrown while enriching leaves this
    /// method before any file is created.
    /// </summary>
    public void BuildCSV(SyncJobStats jobStats)
    {
        _logger.LogInformation("Creating CSV report for sync job run");

        _logger.LogInformation("Collecting content stats");
        EnrichJobStats(jobStats);
        _logger.LogInformation("Finished collecting content stats");

        _logger.LogInformation("Exporting report to CSV");
        SaveCSV(jobStats, GetStatsFileName());
        _logger.LogInformation("Exported report to CSV");
    }

    private static string GetStatsFileName()
    {
        // Stamps the local time to the second as yyyyMMddHHmmss. Two reports started in the same
        // second get the same name, and StreamWriter then overwrites the earlier file.
        return $"syncstats-{DateTime.Now:yyyyMMddHHmmss}";
    }

    private void EnrichJobStats(SyncJobStats jobStats)
    {
        var watch = new Stopwatch();
        // Takes a list snapshot so the count and indexes stay stable during the loop. The entries
        // are the same ContentStat instances held by jobStats, so setting their properties updates
        // jobStats.
        var contents = jobStats.Contents.ToList();
        // Iterates by index so each log line can show progress, for example item 3 of 120 as
        // (3/120).
        Enumerable.Range(0, contents.Count).ToList().ForEach(contentIndex =>
        {
            var stats = contents[contentIndex];
            // A single stopwatch is reused; Restart zeroes it for each item, so the logged time
            // covers only that item's load and lookups.
            watch.Restart();
            var content = _contentLoader.Get<IContent>(stats.ContentLink);
            stats.Name = content.Name;
            _logger.LogInformation(string.Format(CultureInfo.InvariantCulture, "Creating stats for content ({0}/{1}) with name: {2}", contentIndex + 1, contents.Count, stats.Name));

            stats.ContentType = GetContentTypeName(content);
            stats.NumberOfReferencesToContent = GetNumberOfReferencesToContent(stats);
            stats.NumberOfLinksFromThisContent = GetNumberOfLinksFromContent(stats);
            if (content is IVersionable v)
            {
                stats.Status = v.Status;
            }
            if (content is ILocalizable l)
            {
                stats.Language = l.Language.Name;
            }
            _logger.LogInformation(string.Format(CultureInfo.InvariantCulture, "Created stats for {0} ({1}/{2}), took {3}ms.", stats.Name, contentIndex + 1, contents.Count, watch.ElapsedMilliseconds));
        });
    }

    private int GetNumberOfReferencesToContent(ContentStat stats)
    {
        // Counts the entries the resolver's GetReferencing returns for this reference when called
        // with 3 and false.
        return _referenceResolver.GetReferencing(stats.ContentLink, 3,false).Count;
    }

    private int GetNumberOfLinksFromContent(ContentStat stats)
    {
        // Counts the soft links the repository loads for this content reference.
        return _contentSoftLinkRepo.Load(stats.ContentLink).Count;
    }

    private string GetContentTypeName(IContent content)
    {
        // When the repository returns no type for the ID, the name falls back to an empty string,
        // so the CSV column is blank instead of the call failing.
        return _contentTypeRepo.Load(content.ContentTypeID)?.Name ?? "";
    }

    private static string EscapeCsvField(string value)
    {
        if (value == null || value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Saves job runs stats to CSV file
    /// </summary>
    private static void SaveCSV(SyncJobStats jobStats, string fileName)
    {
        // The extension is added here, so callers pass the name without it. The path is relative,
        // so the file is created in the process's current working directory.
        fileName += ".csv";
        // The using declaration disposes the writer when the method ends, which flushes every row
        // to the file.
        using var file = new StreamWriter(fileName);

        // This directive line tells spreadsheet programs that honour it to split columns on
        // semicolons, whatever their locale's list separator.
        file.WriteLine("sep=;");
        // The column order here must match the field order of the row format below, or values land
        // under the wrong headings.
        file.WriteLine(
           $"UniqueID;Id;WorkId;Name;ContentType;Language;Status;NumberOfReferencesToContent;NumberOfLinksFromThisContent;JsonSize;SerializationTime");
        // Null entries are skipped. Rows follow the dictionary's enumeration order, which is not
        // sorted by Id.
        foreach (var stats in jobStats.Contents.Where(s => s != null))
        {
            // UniqueID joins Id and WorkId with an underscore, so Id 42 with WorkId 7 gives 42_7
            // and separate versions of one content item get separate keys.
            file.WriteLine(
                $"{stats.Id}_{stats.WorkId};{stats.Id};{stats.WorkId};{EscapeCsvField(stats.Name)};{stats.ContentType};{stats.Language};{stats.Status};{stats.NumberOfReferencesToContent};{stats.NumberOfLinksFromThisContent};{stats.JsonSize};{stats.SerializationTime}");
        }
    }
}

/// <summary>
/// Holds stats for all contents
/// </summary>
internal sealed class SyncJobStats
{
    /// <summary>
    /// Returns the collected entries in no particular order.
    /// </summary>
    public IEnumerable<ContentStat> Contents => _contentStats.Values;

    /// <summary>
    /// Returns null for a null reference. Otherwise it returns the single ContentStat stored for
    /// that reference, creating it on first use, so repeated calls with an equal reference share
    /// one object. Under contention GetOrAdd may run the factory more than once, but only one
    /// instance is stored and returned.
    /// </summary>
    public ContentStat Stats(ContentReference contentId)
    {
        if (contentId == null) return null;

        return _contentStats.GetOrAdd(contentId,
           // Initialize stat for a new content
           link => new ContentStat(link));
    }

    public ConcurrentDictionary<ContentReference, ContentStat> _contentStats = new();
}
