/*
 * Declares loading one content item by reference for indexing.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public interface IContentIndexingLoader
{
    IContent Load(ContentReference reference);
}
