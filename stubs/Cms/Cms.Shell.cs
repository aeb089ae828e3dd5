// Stand-in for the CMS host program: the EPiServer.Cms.Shell types that the module calls.
using EPiServer.Core;

namespace EPiServer.Cms.Shell;

public class UIOptions
{
    public string EditUrl { get; set; } = "/episerver/cms";
    public bool UsePreviewTokens { get; set; }
}

public static class IContentExtensions
{
    public static string LanguageBranch(this IContent content) => (content as ILocalizable)?.Language?.Name;
}
