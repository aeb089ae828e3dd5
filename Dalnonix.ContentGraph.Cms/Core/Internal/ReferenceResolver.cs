/*
 * Collects the content that points at a given item, following references outward for a bounded
 * number of levels so that the referring items can be re-indexed too. GetReferencing seeds a
 * shared set with the start item and recurses, and each level asks ResolveReferences for direct
 * referrers. With fetchForAllTypes, or with no ReferenceTypesToReIndex configured, every reference
 * from the content repository counts. Otherwise three kinds are followed: soft links from
 * properties of the configured types, soft links with no owning property, and, when a
 * ContentReference property type is configured, references whose type equals ContentReferenceType.
 */
using System.Collections.Generic;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using System;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    internal class ReferenceResolver : IReferenceResolver
    {
        /// <summary>
        /// The value GetContentReferenceReferences compares with each reference's ReferenceType.
        /// </summary>
        private const int ContentReferenceType = 0;

        private readonly IContentRepository _contentRepository;
        private readonly IContentSoftLinkRepository _softLinkRepository;
        private readonly IOptions<EventIndexingOptions> _options;

        public ReferenceResolver(IContentRepository contentRepository,
                                 IContentSoftLinkRepository softLinkRepository,
                                 IOptions<EventIndexingOptions> queryOptions)
        {
            _contentRepository = contentRepository;
            _softLinkRepository = softLinkRepository;
            _options = queryOptions;
        }

        /// <summary>
        /// Resolves the content that references the given content, directly or through further levels of references.
        /// </summary>
        /// <param name="contentLink">The content whose referencing content is resolved</param>
        /// <param name="maxLevels">The maximum number of reference levels to follow</param>
        /// <param name="fetchForAllTypes">During the indexing phase, we do need all fetch all reverselookups to update our search index.
        /// When we render the current page and fetch related content. We should not look for referencelookup for ContentFolder for example as it would bring back a lot of links without sense.</param>
        /// <returns>HashSet referencing all parent ContentReference of the entry in input</returns>
        public HashSet<ContentReference> GetReferencing(ContentReference contentLink, int maxLevels, bool fetchForAllTypes = false)
        {
            var references = new HashSet<ContentReference>();

            // A null or empty link returns an empty set without any lookup.
            if (ContentReference.IsNullOrEmpty(contentLink))
            {
                return references;
            }
            // duplicate first entry to recursive loop simple
            references.Add(contentLink);
            GetReferencingRecursively(contentLink, maxLevels, fetchForAllTypes, references, new Dictionary<ContentReference, int> { [contentLink] = maxLevels });

            // The start item is removed again, so it never appears in the result, even when a
            // reference cycle leads back to it.
            references.Remove(contentLink);

            return references;
        }


        private void GetReferencingRecursively(ContentReference contentLink, int maxLevels, bool fetchForAllTypes, HashSet<ContentReference> references, Dictionary<ContentReference, int> expandedLevels)
        {
            // Levels are counted down before this level's lookup. With maxLevels 1, only direct
            // referrers are collected. With 2, their referrers are resolved as well. A value of 0
            // or less still collects direct referrers but goes no deeper.
            maxLevels--;

            foreach (var item in ResolveReferences(contentLink, fetchForAllTypes))
            {
                // An item is expanded again only when met with more levels left than before, so
                // one first reached at a deeper level is expanded again when met at a shallower
                // one, and cycles end.
                references.Add(item);
                if (maxLevels > 0 && (!expandedLevels.TryGetValue(item, out var levels) || levels < maxLevels))
                {
                    expandedLevels[item] = maxLevels;
                    GetReferencingRecursively(item, maxLevels, fetchForAllTypes, references, expandedLevels);
                }
            }
        }

        private IEnumerable<ContentReference> ResolveReferences(ContentReference contentLink, bool fetchForAllTypes)
        {
            var typesSpecified = _options.Value.ReferenceTypesToReIndex;

            if (fetchForAllTypes || typesSpecified == null || typesSpecified.Count == default)
            {
                // we should include all reference, also contentareas within blocks and CommerceMedia
                return _contentRepository.GetReferencesToContent(contentLink, excludeDeleted: false).Select(r => r.OwnerID);
            }

            // Soft-link owners go into a set, so content-reference owners added below merge
            // without duplicates.
            var softLinks = GetReferencesFromSoftLinks(contentLink);

            // Special handling for content references
            if (typesSpecified.Any(t => typeof(PropertyContentReference).IsAssignableFrom(t)))
            {
                foreach (var r in GetContentReferenceReferences(contentLink))
                {
                    softLinks.Add(r);
                }
            }

            return softLinks;
        }

        private IEnumerable<ContentReference> GetContentReferenceReferences(ContentReference contentLink)
        {
            // Only references whose ReferenceType equals ContentReferenceType are kept, and owners
            // that are deleted are included.
            var soflinks = _contentRepository.GetReferencesToContent(contentLink, excludeDeleted: false).Where(r => r.ReferenceType == ContentReferenceType);

            foreach (var r in soflinks)
            {
                yield return r.OwnerID;
            }
        }

        // Soft links cannot pick link populated in any ContentReference type property.
        // only TypedReference are captured in core EPiServer.Core.Internal.DefaultReferenceConverter.FindReferences - case TypedReference, and saved as softlinks in EPiServer.Core.Internal.DefaultContentSoftLinkIndexer.GetContentProperties
        private HashSet<ContentReference> GetReferencesFromSoftLinks(ContentReference contentLink)
        {
            var references = new HashSet<ContentReference>();
            var softLinks = _softLinkRepository.Load(contentLink, true);

            foreach (SoftLink softLink in softLinks)
            {
                if (softLink.OwnerPropertyDefinition != null)
                {
                    // A soft link from a property counts only when the property's definition type
                    // is one of the configured types or derives from one.
                    if (MatchesType(softLink.OwnerPropertyDefinition.Type.DefinitionType))
                    {
                        references.Add(softLink.OwnerContentLink);
                    }
                }
                else // no property, that means it's referenced in binary data
                {
                    references.Add(softLink.OwnerContentLink);
                }
            }

            return references;
        }

        /// <summary>
        /// Reads ReferenceTypesToReIndex directly. It is only reached on the path where that list
        /// is non-null and non-empty.
        /// </summary>
        private bool MatchesType(Type propertyType)
            => _options.Value.ReferenceTypesToReIndex.Any(t => t.IsAssignableFrom(propertyType));
    }
}
