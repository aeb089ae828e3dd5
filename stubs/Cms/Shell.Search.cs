// Stand-in for the CMS host program: the EPiServer.Shell.Search types that the module calls.
namespace EPiServer.Shell.Search;

[AttributeUsage(AttributeTargets.Class)]
public class SearchProviderAttribute : Attribute { }

/// <summary>A search of the edit interface: the text, where to look and how many results.</summary>
public class Query
{
    public Query(string searchQuery) { SearchQuery = searchQuery; }
    public string SearchQuery { get; set; }
    public IEnumerable<string> SearchRoots { get; set; } = [];
    public int MaxResults { get; set; } = 10;
    public IDictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
}

public class SearchResult
{
    public SearchResult(string url, string title) : this(url, title, null) { }
    public SearchResult(string url, string title, string previewText)
    {
        Url = url;
        Title = title;
        PreviewText = previewText;
    }

    public string Url { get; set; }
    public string Title { get; set; }
    public string PreviewText { get; set; }
    public string IconCssClass { get; set; }
    public string Language { get; set; }
    public IDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    public IList<ToolTipElement> ToolTipElements { get; } = new List<ToolTipElement>();
}

public class ToolTipElement
{
    public ToolTipElement(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public string Value { get; }
}

public interface ISearchProvider
{
    string Area { get; }
    string Category { get; }
    IEnumerable<SearchResult> Search(Query query);
}
