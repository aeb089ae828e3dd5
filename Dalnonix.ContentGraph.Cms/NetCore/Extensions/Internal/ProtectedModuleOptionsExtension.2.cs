/*
 * Reads the protected module's root path from its options and returns it without surrounding tilde
 * and slash characters, falling back to "EPiServer" when nothing remains.
 */
using EPiServer.Shell.Modules;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal
{
    public static class ProtectedModuleOptionsExtension
    {
        public static string GetRootPath(this ProtectedModuleOptions protectedModuleOptions)
        {
            // Tildes are trimmed first, then slashes, e.g. "~/cms/" becomes "/cms/" and then
            // "cms"; null options give null here.
            var rootPath = ((EPiServer.Shell.Modules.Internal.ModuleOptionsBase)protectedModuleOptions)?.RootPath?.Trim('~').Trim('/');

            // When no RootPath is set, assume it is EPiServer
            if (string.IsNullOrEmpty(rootPath))
            {
                rootPath = "EPiServer";
            }

            return rootPath;
        }
    }
}
