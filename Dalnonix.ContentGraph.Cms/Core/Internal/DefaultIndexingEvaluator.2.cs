/*
 * Decides whether a content item may be indexed and whether a content type may be synced to the
 * schema, using the include rules in QueryOptions. An item passes only when it clears both the
 * content-type filter and the content-tree filter. A missing or empty rule list lets everything
 * through for that filter. Configured type names are resolved to IDs through the content type
 * loader and widened with their descendant types, while tree membership is checked against the
 * item and its ancestors through the content loader. The options are reread on every call, and no
 * result is cached.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Configuration;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public sealed class DefaultIndexingEvaluator : IIndexingEvaluator
    {
        private readonly IContentTypeLoader _contentTypeLoader;
        private readonly IContentLoader _contentLoader;
        private IOptions<QueryOptions> _options;

        public DefaultIndexingEvaluator(IOptions<QueryOptions> options, IContentTypeLoader contentTypeLoader, IContentLoader contentLoader)
        {
            _contentTypeLoader = contentTypeLoader;
            _contentLoader = contentLoader;
            _options = options;
        }

        /// <summary>
        /// A null item is rejected, and the type check runs first so the ancestor lookup is skipped
        /// for excluded types.
        /// </summary>
        public bool CanIndex(IContent content)
        {
            return content != null
                   && IsAllowedContentType(content.ContentTypeID)
                   && IsUnderAllowedTree(content);
        }

        /// <summary>
        /// Syncing is allowed unless the whitelist flag is on and at least one content type name is
        /// configured; only then is the type's ID checked against the expanded allowed set.
        /// </summary>
        public bool CanSyncContentType(ContentType contentType)
        {
            return !_options.Value.OnlySyncContentTypesInWhitelistToSchema
                   || !HasContentTypeIdConfigued()
                   || GetAllowedContentTypeIds().Contains(contentType.ID);
        }

        private bool IsUnderAllowedTree(IContent content)
        {
            if (!HasContentIdConfigued())
            {
                return true;
            }

            var contentIds = _options.Value.Include.ContentIds;
            if (contentIds.Contains(content.ContentLink.ID))
            {
                return true;
            }

            // An item also counts as inside the tree when any ancestor's ID is listed, so with 10
            // configured, a child of page 10 passes.
            return _contentLoader.GetAncestors(content.ContentLink).Any(a => contentIds.Contains(a.ContentLink.ID));
        }

        private bool IsAllowedContentType(int contentTypeId)
        {
            return !HasContentTypeIdConfigued() || GetAllowedContentTypeIds().Contains(contentTypeId);
        }

        private List<int> GetAllowedContentTypeIds()
        {
            var configContentTypeIds = GetConfigContentTypeIds();
            if (!configContentTypeIds.Any())
            {
                return new List<int>(0);
            }

            // Example: a configured name resolving to ID 5 whose descendant types are 7 and 8
            // yields {5, 7, 8}, and Distinct removes overlaps when a descendant type is also
            // configured.
            foreach (var contentType in _contentTypeLoader.GetContentTypes(false).Where(t => configContentTypeIds.Contains(t.ID)))
            {
                // Get all sub types
                configContentTypeIds.AddRange(_contentTypeLoader.GetDescendants(contentType).Select(t => t.ID));
            }

            return configContentTypeIds.Distinct().ToList();
        }

        private List<int> GetConfigContentTypeIds()
        {
            if (!HasContentTypeIdConfigued())
            {
                return new List<int>(0);
            }
            var contentTypes = _options.Value.Include.ContentTypes;
            
            // Names that match no content type are dropped silently, so a list of only unknown
            // names yields no allowed IDs and rejects every item.
            return _contentTypeLoader.GetContentTypes(false)
                .Where(type => contentTypes.Contains(type.Name))
                .Select(type => type.ID)
                .Distinct()
                .ToList();
        }

        private bool HasContentTypeIdConfigued()
        {
            return _options.Value.Include?.ContentTypes != null && _options.Value.Include.ContentTypes.Any();
        }

        private bool HasContentIdConfigued()
        {
            return _options.Value.Include?.ContentIds != null && _options.Value.Include.ContentIds.Any();
        }
    }
}
