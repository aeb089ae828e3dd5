/*
 * Hooks into site startup after shell initialization, but both its Initialize and Uninitialize
 * methods do nothing.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Shell;

namespace Dalnonix.Query.Synchronizer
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
