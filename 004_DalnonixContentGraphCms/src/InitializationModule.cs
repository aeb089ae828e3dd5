/*
 * Registers an initialization module that runs after shell initialization, because of its module
 * dependency; its Initialize and Uninitialize steps both do nothing.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Shell;

namespace Dalnonix.ContentGraph.Cms
{
    [InitializableModule]
    [ModuleDependency(typeof(ShellInitialization))]
    internal class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
