/*
 * Holds a content reference and language name taken from one graph search hit.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders.Internal
{
    public class ContentInLanguageReference
    {
        public ContentReference ContentLink { get; set; }
        public string Language { get; set; }
    }
}
