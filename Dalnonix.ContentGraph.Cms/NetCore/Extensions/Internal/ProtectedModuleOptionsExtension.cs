/*
 * Reduces the protected module root path to a bare segment, falling back to "EPiServer" when
 * options or path are absent.
 */
using EPiServer.Shell.Modules;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

public static class ProtectedModuleOptionsExtension
{
    public static string GetRootPath(this ProtectedModuleOptions protectedModuleOptions)
    {
        // For example, "~/cms/" loses the tilde and then both slashes, giving "cms".
        var rootPath = protectedModuleOptions?.RootPath?.Trim('~').Trim('/');

        if (string.IsNullOrEmpty(rootPath))
        {
            rootPath = "EPiServer";
        }

        return rootPath;
    }
}
