/*
 * Lists content versions from the version repository for one or many content links. Versions can
 * be filtered by sync mode, by status or by a predicate, and optionally limited to language
 * branches. The single-link and mode overloads wrap their input and delegate to the
 * predicate-based overloads, which query per link and filter in memory. Results are deferred until
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

public static class IContentVersionRepositoryExtension
{
    public static IEnumerable<ContentReference> GetContentVersions(this IContentVersionRepository contentVersionRepository,
        ContentReference contentLink, ContentVersionSyncMode contentVersionSyncMode, string languageBranch = null)
    {
        // When drafts are synced, the repository is queried and versions are kept by mode.
        // Otherwise no query is made and the link itself is the only result. For example,
        // PublishedOnly with link 5 yields just 5, and a null or empty link yields nothing.
        if (contentVersionSyncMode.IsSyncDraft())
        {
            return contentVersionRepository.List(contentLink, contentVersionSyncMode, languageBranch)
                .Select(m => m.ContentLink);
        }

        return ContentReference.IsNullOrEmpty(contentLink)
            ? Array.Empty<ContentReference>()
            : new[] { contentLink };
    }
        
    /// <summary>
    /// Keeps only versions whose status is Published; a null languageBranch lists every language.
    /// </summary>
    public static IEnumerable<ContentReference> GetPublishedContentVersions(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, string languageBranch = null)
    {
        return contentVersionRepository.List(new[] {contentLink}, v => v.Status == VersionStatus.Published, languageBranch)
            .Select(m => m.ContentLink);
    }
    public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, ContentVersionSyncMode mode, string languageBranch = null)
    {
        return contentVersionRepository.List(new[] { contentLink }, mode, languageBranch);
    }

    public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, VersionStatus versionStatus, string languageBranch = null)
    {
        return contentVersionRepository.List(new[] { contentLink }, versionStatus, languageBranch);
    }

    public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, IEnumerable<ContentReference> contentLinks, ContentVersionSyncMode mode, string languageBranch = null)
    {
        return contentVersionRepository.List(contentLinks, v => mode.IsStatusSupported(v.Status), languageBranch);
    }

    /// <summary>
    /// Queries each link separately and concatenates the results in link order.
    /// </summary>
    public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, IEnumerable<ContentReference> contentLinks, Func<ContentVersion, bool> versionFilter, IEnumerable<CultureInfo> languageBranches)
    {
        return contentLinks.SelectMany(contentLink => contentVersionRepository.List(contentLink, versionFilter, languageBranches));
    }

    public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, Func<ContentVersion, bool> versionFilter, IEnumerable<CultureInfo> languageBranches)
    {
        var filter = new VersionFilter()
        {
            ContentLink = contentLink,
            Languages = languageBranches
        };
        // Requests every version in one page from index 0 to Int32.MaxValue, discards the total
        // count, and applies the predicate in memory.
        return contentVersionRepository.List(filter, 0, Int32.MaxValue, out _)
            .Where(versionFilter);
    }

    private static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, IEnumerable<ContentReference> contentLinks, VersionStatus versionStatus, string languageBranch = null)
    {
        return contentVersionRepository.List(contentLinks, v => v.Status == versionStatus, languageBranch);
    }

    private static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, IEnumerable<ContentReference> contentLinks, Func<ContentVersion, bool> versionFilter, string languageBranch = null)
    {
        return contentLinks
            .SelectMany(contentLink =>
            {
                // A null branch lists versions in all languages; otherwise only that branch is
                // listed.
                return languageBranch == null ?
                    contentVersionRepository.List(contentLink) :
                    contentVersionRepository.List(contentLink, languageBranch);
            })
            .Where(versionFilter);
    }
}
