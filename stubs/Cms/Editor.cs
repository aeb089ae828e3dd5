// Stand-in for the CMS host program: the EPiServer.Editor types that the module calls.
using EPiServer.Core;

namespace EPiServer.Editor;

public static class PageEditing
{
    public static string GetEditUrl(ContentReference contentLink) => $"/episerver/cms/#context=epi.cms.contentdata:///{contentLink}";
}
