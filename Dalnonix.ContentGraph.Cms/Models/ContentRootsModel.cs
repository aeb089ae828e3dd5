/*
 * Holds references to a site's fixed content roots: global and site asset folders, content assets,
 * the start and root pages, and the waste basket. Every property starts null.
 */
using EPiServer.ContentApi.Core.Serialization.Models;

namespace Dalnonix.ContentGraph.Cms.Models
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
