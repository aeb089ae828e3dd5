/*
 * Registers the add-on's shell module with the CMS by adding its name to the protected module
 * options during service configuration. The module runs after shell initialization, and its
 * initialize and uninitialize steps do nothing.
 */
using System;
using System.Linq;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.ContentGraph.Cms.Internal
{
    [InitializableModule]
    [ModuleDependency(typeof(ShellInitialization))]
    internal class InitializationModule : IConfigurableModule
    {
        private const string ContentGraphCmsModuleName = "Dalnonix.ContentGraph.Cms.NetCore";

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            context.Services.Configure<ProtectedModuleOptions>(options =>
            {
                // An exact, case-sensitive name match skips the add, so an entry that is already
                // listed is not duplicated.
                if (!options.Items.Any(x => x.Name.Equals(ContentGraphCmsModuleName, StringComparison.Ordinal)))
                {
                    var assemblyModule = new ModuleDetails
                    {
                        Name = ContentGraphCmsModuleName
                    };
                    options.Items.Add(assemblyModule);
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
}
