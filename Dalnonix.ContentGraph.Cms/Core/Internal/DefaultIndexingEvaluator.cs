/*
 * Decides whether a content item may be indexed and whether a content type is synced to the
 * schema, from the Include settings in QueryOptions. An item passes when its type is one of the
 * configured type names or a descendant of one, and when it or one of its ancestors has a
 * configured content id. An empty or missing list lets everything through for that check. Allowed
 * type ids are rebuilt from the type loader on each call, with nothing cached between calls.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public sealed class DefaultIndexingEvaluator : IIndexingEvaluator
    {
        private readonly IContentTypeLoader _contentTypeLoader;
        private readonly IContentLoader _contentLoader;
        private readonly IOptions<QueryOptions> _options;

        public DefaultIndexingEvaluator( IOptions<QueryOptions> options, IContentTypeLoader contentTypeLoader, IContentLoader contentLoader  )
        {
            _contentTypeLoader = contentTypeLoader;
            _contentLoader = contentLoader;
            _options = options;
        }

        /// <summary>
        /// Null content is never indexable. The type check runs first, so the ancestor lookup is
        /// skipped for types that are not allowed.
        /// </summary>
        public bool CanIndex(IContent content)
            => content != null && IsAllowedContentType(content.ContentTypeID) && IsUnderAllowedTree(content);

        /// <summary>
        /// Every type is synced unless the whitelist flag is on and content types are configured.
        /// Only then must the id be in the allowed set, which includes descendants of the named
        /// types.
        /// </summary>
        public bool CanSyncContentType(ContentType contentType )
            => !_options.Value.OnlySyncContentTypesInWhitelistToSchema || !HasContentTypeIdConfigured() || GetAllowedContentTypeIds().Contains(contentType.ID);

        private bool IsUnderAllowedTree( IContent content )
        {
            if ( !HasContentIdConfigured() )
            {
                return true;
            }

            var contentIds = _options.Value.Include.ContentIds;

            // An item whose own id is listed passes without loading ancestors. Example: with
            // Include.ContentIds = {5}, item 5 passes here, and item 12 under ancestor 5 passes
            // through the lookup below.
            if ( contentIds.Contains( content.ContentLink.ID ))
            {
                return true;
            }

            return _contentLoader.GetAncestors( content.ContentLink ).Any( a => contentIds.Contains( a.ContentLink.ID ) );
        }

        private bool IsAllowedContentType(int contentTypeId)
            => !HasContentTypeIdConfigured() || GetAllowedContentTypeIds().Contains(contentTypeId);

        /// <summary>
        /// Get the content type ids including inheritance ones.
        /// </summary>
        /// <returns>
        /// returns content type ids.
        /// </returns>
        private List<int> GetAllowedContentTypeIds()
        {
            var configContentTypeIds = GetConfigContentTypeIds();

            if (!configContentTypeIds.Any())
            {
                // Types are configured but no name matched a loaded type, so the empty list makes
                // IsAllowedContentType reject every type.
                return new List<int>(0);
            }

            // Descendant ids are appended to the same list, and repeats from overlapping
            // descendants are removed by Distinct below.
            foreach (var contentType in _contentTypeLoader.GetContentTypes(false).Where(t => configContentTypeIds.Contains(t.ID)))
            {
                configContentTypeIds.AddRange(
                    _contentTypeLoader.GetDescendants(contentType)
                        .Select(t => t.ID)
                );
            }

            return configContentTypeIds.Distinct().ToList();
        }

        private List<int> GetConfigContentTypeIds()
        {
            if (!HasContentTypeIdConfigured())
            {
                return new List<int>(0);
            }

            // Names are compared with ContentType.Name, and a name that matches no loaded type
            // adds no id.
            var contentTypes = _options.Value.Include.ContentTypes;

            return _contentTypeLoader.GetContentTypes(false)
                .Where(type => contentTypes.Contains(type.Name))
                .Select(type => type.ID)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// A null Include, a null list and an empty list all count as not configured.
        /// </summary>
        private bool HasContentTypeIdConfigured()
            => _options.Value.Include?.ContentTypes != null && _options.Value.Include.ContentTypes.Count > 0;

        private bool HasContentIdConfigured()
            => _options.Value.Include?.ContentIds != null && _options.Value.Include.ContentIds.Count > 0;
    }
}
