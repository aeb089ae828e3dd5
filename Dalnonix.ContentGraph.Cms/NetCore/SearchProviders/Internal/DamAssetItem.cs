/*
 * Newtonsoft.Json target types for the graph search response, nested as data, Content, then items.
 * Each item carries a name, a language, and a content link with id, work id and provider name.
 * Under Newtonsoft defaults, property names match the JSON fields case-insensitively.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.SearchProviders.Internal
{
    public class UrlLink
    {
        public int Id { get; set; }
        public string ProviderName { get; set; }
        public int WorkId { get; set; }
    }

    public class Language
    {
        public string? Link { get; set; }
        public string? DisplayName { get; set; }
        public string Name { get; set; }
    }

    public class Item
    {
        public string Name { get; set; }

        public Language Language { get; set; }

        public UrlLink ContentLink { get; set; }
    }

    public class ContentData
    {
        public List<Item> Items { get; set; }
    }

    public class SearchResponseData
    {
        public ContentData Content { get; set; }
    }

    public class SearchResponse
    {
        public SearchResponseData Data { get; set; }
    }
}
