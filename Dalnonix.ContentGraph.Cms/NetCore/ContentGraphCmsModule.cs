/*
 * Registers a shell module that supplies a SynchronizeMenuModel, built from the module and the
 * client resource service, as its view model instead of the base implementation's.
 */
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore;

public class ContentGraphCmsModule : ShellModule
{
    public ContentGraphCmsModule(string name, string routeBasePath, string resourceBasePath) :
        base(name, routeBasePath, resourceBasePath) { }

    public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService service)
    {
        return new SynchronizeMenuModel(this, service);
    }
}
