/*
 * Adds the module name Dalnonix.ContentGraph.Cms.NetCore to ProtectedModuleOptions while the
 * service container is configured, after ShellInitialization as the ModuleDependency attribute
 * requires. Initialize and Uninitialize do nothing.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Internal;

[ModuleDependency(typeof(ShellInitialization))]
[InitializableModule]
internal class InitializationModule : IConfigurableModule
{
    private const string ContentGraphCmsModuleName = "Dalnonix.ContentGraph.Cms.NetCore";

    public void ConfigureContainer(ServiceConfigurationContext context)
    {
        context.Services.Configure<ProtectedModuleOptions>(options =>
        {
            // The name check keeps the entry from being added twice if the options already list
            // it.
            if (!options.Items.Any(x => x.Name.Equals(ContentGraphCmsModuleName)))
            {
                var moduleDetail = new ModuleDetails { Name = ContentGraphCmsModuleName };
                options.Items.Add(moduleDetail);
            }
        });
    }

    public void Initialize(InitializationEngine context)
    {
    }

    public void Uninitialize(InitializationEngine context)
    {
    }
}
