/*
 * Holds references to a site's well-known content roots: the global and site asset roots, the
 * content assets root, the start page, the root page and the waste basket. Each one is null until
 * set.
 */
using EPiServer.ContentApi.Core.Serialization.Models;

namespace Dalnonix.ContentGraph.Cms.Models.Internal
{
    public class ContentRootsModel
    {
        public ContentModelReference GlobalAssetsRoot { get; set; }
        public ContentModelReference StartPage { get; set; }
        public ContentModelReference SiteAssetsRoot { get; set; }
        public ContentModelReference ContentAssetsRoot { get; set; }
        public ContentModelReference RootPage { get; set; }
        public ContentModelReference WasteBasket { get; set; }
    }
}
