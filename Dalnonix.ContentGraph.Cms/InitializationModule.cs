/*
 * Registers an initializable module that runs after shell initialization. Its
 * container-configuration, initialize and uninitialize hooks are all empty, so loading it changes
 * no services or state.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;

namespace Dalnonix.ContentGraph.Cms
{
    [InitializableModule]
    [ModuleDependency(typeof(ShellInitialization))]
    internal class InitializationModule : IConfigurableModule, IInitializableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
        }

        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
