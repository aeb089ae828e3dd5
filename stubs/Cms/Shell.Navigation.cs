// Stand-in for the CMS host program: the EPiServer.Shell.Navigation types that the module calls.
using Microsoft.AspNetCore.Http;

namespace EPiServer.Shell.Navigation;

public class MenuItem
{
    public MenuItem(string text, string path, string url)
    {
        Text = text;
        Path = path;
        Url = url;
    }

    public string Text { get; set; }
    public string Path { get; set; }
    public string Url { get; set; }
    public int SortIndex { get; set; }
    public bool IsStyled { get; set; }
    public string AuthorizationPolicy { get; set; }
    public string IconName { get; set; }
    public Func<HttpContext, bool> IsAvailable { get; set; } = _ => true;
}
public class MenuProviderAttribute : Attribute { }
public interface IMenuProvider
{
    IEnumerable<MenuItem> GetMenuItems();
}
public interface IEPiProductMenuProvider { }

public class SectionMenuItem : MenuItem
{
    public SectionMenuItem(string text, string path) : base(text, path, null) { }
}

public class UrlMenuItem : MenuItem
{
    public UrlMenuItem(string text, string path, string url) : base(text, path, url) { }
}
