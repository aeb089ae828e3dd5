using EPiServer.ContentApi.Core.Serialization.Models;

namespace Dalnonix.ContentGraph.Cms.Models
{
    /// <summary>
    /// This model is used to send the EPiServer.Construction.ContentRoots object to
    /// Dalnonix Graph.  The CMS team doesn't provide a model API for ContentRoots.
    /// </summary>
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
