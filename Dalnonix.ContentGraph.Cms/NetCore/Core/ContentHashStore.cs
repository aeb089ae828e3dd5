/*
 * Keeps one content hash per content id and deployment in the synchronized object cache, so sync
 * can skip items whose JSON has not changed since it was last hashed. Every entry depends on a
 * shared master key, so removing that key evicts them all at once.
 */
using EPiServer.Framework.Cache;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    internal class ContentHashStore: IContentHashStore
    {
        private readonly ISynchronizedObjectInstanceCache _cache;
        private const string HASH_KEY_PREFIX = "GraphContentHash:";
        private const string MASTER_KEY = "GraphContentHashses";

        public ContentHashStore(ISynchronizedObjectInstanceCache cache)
        {
            _cache = cache;
        }

        public void HashContent(string contentId, Deployment deployment, string contentJson)
        {
            _cache.Insert(ContentKey(contentId, deployment), ContentHash.FromJson(contentJson), _cacheEvictionPolicy);
        }

        public bool HasSameHashAsInStore(string contentId, Deployment deployment, string contentJson)
        {
            // A missing entry returns false, so content with no stored hash is treated as changed.
            if(_cache.TryGet(ContentKey(contentId, deployment), ReadStrategy.Wait, out ContentHash contentHash))
            {
                return contentHash.Equals(ContentHash.FromJson(contentJson));
            }
            return false;
        }

        public void Remove(string contentId, Deployment deployment)
        {
            _cache.Remove(ContentKey(contentId, deployment));
        }

        public void Clear()
        {
            _cache.Remove(MASTER_KEY);
        }

        private string ContentKey(string contentId, Deployment deployment)
        {
            // Example: id "42" becomes "GraphContentHash:42_" followed by the deployment's string
            // form.
            return $"{HASH_KEY_PREFIX}{contentId}_{deployment}";
        }
        /// <summary>
        /// No file dependencies and a single dependency on the master key; this is what lets Clear
        /// drop every stored hash.
        /// </summary>
        private static CacheEvictionPolicy _cacheEvictionPolicy = new CacheEvictionPolicy(Enumerable.Empty<string>(), new List<string> { MASTER_KEY });
    }
}
