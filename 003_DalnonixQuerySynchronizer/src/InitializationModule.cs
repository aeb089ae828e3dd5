/*
 * Registers an initializable module ordered to run after the shell's own initialization, with
 * start and shutdown hooks that do no work.
 */
using EPiServer.Shell;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;

namespace Dalnonix.Query.Synchronizer
{
    [InitializableModule, ModuleDependency(typeof(ShellInitialization))]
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
