/*
 * Plugs a shell module into the CMS UI whose client view model is a SynchronizeMenuModel built
 * from this module and the client resource service, in place of the default module view model.
 */
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore
{
    public class ContentGraphCmsModule : ShellModule
    {
        public ContentGraphCmsModule(string name, string routeBasePath, string resourceBasePath) : base(name, routeBasePath, resourceBasePath)
        {
        }

        public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService service)
        {
            return new SynchronizeMenuModel(this, service);
        }
    }
}
