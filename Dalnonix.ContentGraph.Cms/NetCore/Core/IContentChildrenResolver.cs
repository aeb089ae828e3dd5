/*
 * Declares recursive enumeration of the content beneath an indexing root reference.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core;

internal interface IContentChildrenResolver
{
    IEnumerable<ContentReference> GetChildrenRecursive(ContentReference indexingRoot);
}
