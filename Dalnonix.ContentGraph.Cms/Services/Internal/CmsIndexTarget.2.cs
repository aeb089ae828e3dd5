/*
 * Indexing target whose content root is always the CMS root page.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
    public class CmsIndexTarget : IIndexTarget
    {
        public ContentReference ContentRoot { get; } = ContentReference.RootPage;
    }

}
