/*
 * Groups content references to six roots: the global, site and content asset roots, the start
 * page, the root page and the waste basket; each stays null until set.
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
