/*
 * Walks the content tree below a starting point depth first, yielding each child before its
 * descendants and looking up the provider at each level. Results are produced lazily as the caller
 * enumerates.
 */
using EPiServer.Core;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

public static class IContentProviderManagerExtension
{
    public static IEnumerable<ContentReference> GetChildrenRecursive(this IContentProviderManager contentProviderManager, ContentReference startingPoint, HashSet<ContentReference> ignoreList = null)
    {
        ContentProvider provider = contentProviderManager.ProviderMap.GetProvider(startingPoint);

        foreach (var childReferenceResult in provider.GetChildrenReferences<IContent>(startingPoint, null, -1, -1))
        {
            // A child in the ignore list is skipped together with its whole subtree, and a null
            // list skips nothing.
            if (ignoreList == null || !ignoreList.Contains(childReferenceResult.ContentLink))
            {
                yield return childReferenceResult.ContentLink;

                foreach (var childLink in contentProviderManager.GetChildrenRecursive(childReferenceResult.ContentLink, ignoreList))
                    yield return childLink;
            }
        }
    }
}
