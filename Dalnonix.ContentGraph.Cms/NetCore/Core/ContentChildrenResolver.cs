/*
 * Lists every descendant of an indexing root by handing the root to the recursive child lookup
 * extension on the content provider manager, with null as its second argument; the resulting
 * references are returned as they come, without further filtering.
 */
using System.Collections.Generic;

using EPiServer.Core;

using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    internal class ContentChildrenResolver : IContentChildrenResolver
    {
        private readonly IContentProviderManager _contentProviderManager;

        public ContentChildrenResolver(IContentProviderManager contentProviderManager)
        {
            _contentProviderManager = contentProviderManager;
        }

        public IEnumerable<ContentReference> GetChildrenRecursive(ContentReference indexingRoot)
        {
            return _contentProviderManager.GetChildrenRecursive(indexingRoot, null);
        }
    }
}
