/*
 * Extension overloads that list content versions for one or many content references, filtered by a
 * sync mode, one exact status or a custom predicate, optionally limited to a language branch or a
 * set of cultures. Single-reference overloads wrap the reference in a one-item list and delegate
 * to the multi-reference overloads. Those end in one of two reads: the platform's per-reference
 * List extension, or a VersionFilter query per reference. In both, the predicate is applied in
 * memory after all versions are fetched, and the results are deferred LINQ sequences.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Configuration;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal
{
    public static class IContentVersionRepositoryExtension
    {
        public static IEnumerable<ContentReference> GetContentVersions(
            this IContentVersionRepository contentVersionRepository,
            ContentReference contentLink,
            ContentVersionSyncMode contentVersionSyncMode,
            string languageBranch = null)
        {
            // In draft sync mode every version whose status the mode supports is returned;
            // otherwise only the given reference itself is returned.
            if (contentVersionSyncMode.IsSyncDraft())
                return contentVersionRepository
                    .List(contentLink, contentVersionSyncMode, languageBranch)
                    .Select(m => m.ContentLink);

            // A null or empty reference yields an empty list rather than a list holding it.
            if (ContentReference.IsNullOrEmpty(contentLink))
                return new List<ContentReference>();

            return new List<ContentReference> {contentLink};
        }

        public static IEnumerable<ContentVersion> List(
            this IContentVersionRepository contentVersionRepository,
            ContentReference contentLink,
            ContentVersionSyncMode mode,
            string languageBranch = null)
        {
            return contentVersionRepository.List(
                new List<ContentReference> {contentLink},
                mode,
                languageBranch);
        }

        public static IEnumerable<ContentVersion> List(
            this IContentVersionRepository contentVersionRepository,
            ContentReference contentLink,
            VersionStatus versionStatus,
            string languageBranch = null)
        {
            return contentVersionRepository.List(
                new List<ContentReference> {contentLink},
                versionStatus,
                languageBranch);
        }

        public static IEnumerable<ContentVersion> List(
            this IContentVersionRepository contentVersionRepository,
            IEnumerable<ContentReference> contentLinks,
            ContentVersionSyncMode mode,
            string languageBranch = null)
        {
            // The sync mode decides per version whether its status is included.
            return contentVersionRepository.List(
                contentLinks,
                v => mode.IsStatusSupported(v.Status),
                languageBranch);
        }

        public static IEnumerable<ContentVersion> List(
            this IContentVersionRepository contentVersionRepository,
            IEnumerable<ContentReference> contentLinks,
            System.Func<ContentVersion, bool> versionFilter,
            IEnumerable<CultureInfo> languageBranches)
        {
            // Each reference is queried separately and the results are flattened into one
            // sequence.
            return contentLinks.SelectMany(contentLink =>
                contentVersionRepository.List(contentLink, versionFilter, languageBranches));
        }

        public static IEnumerable<ContentVersion> List(
            this IContentVersionRepository contentVersionRepository,
            ContentReference contentLink,
            System.Func<ContentVersion, bool> versionFilter,
            IEnumerable<CultureInfo> languageBranches)
        {
            int totalCount;
            // Skip 0 and count int.MaxValue fetch every version in one page; the total count is
            // not used.
            var versions = contentVersionRepository.List(
                new VersionFilter
                {
                    ContentLink = contentLink,
                    Languages = languageBranches
                },
                0,
                int.MaxValue,
                out totalCount);

            return versions.Where(versionFilter);
        }

        /// <summary>
        /// Private helper matching versions whose status equals the given one exactly.
        /// </summary>
        private static IEnumerable<ContentVersion> List(
            this IContentVersionRepository contentVersionRepository,
            IEnumerable<ContentReference> contentLinks,
            VersionStatus versionStatus,
            string languageBranch = null)
        {
            return contentVersionRepository.List(
                contentLinks,
                v => v.Status == versionStatus,
                languageBranch);
        }

        private static IEnumerable<ContentVersion> List(
            this IContentVersionRepository contentVersionRepository,
            IEnumerable<ContentReference> contentLinks,
            System.Func<ContentVersion, bool> versionFilter,
            string languageBranch = null)
        {
            // A null branch lists versions in all languages, otherwise only in that branch; the
            // filter runs after each reference's full list is loaded.
            return contentLinks
                .SelectMany(contentLink => languageBranch == null
                    ? EPiServer.Core.IContentVersionRepositoryExtensions.List(contentVersionRepository, contentLink)
                    : EPiServer.Core.IContentVersionRepositoryExtensions.List(contentVersionRepository, contentLink, languageBranch))
                .Where(versionFilter);
        }
    }
}
