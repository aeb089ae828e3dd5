/*
 * Swaps ILanguageBranchRepository in the container for InterceptedLanguageBranchRepository
 * wrapping the previously registered implementation. Initialize and Uninitialize are intentionally
 * empty.
 */
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Dalnonix.Query.Synchronizer.Core
{
    [InitializableModule]
    [ModuleDependency(typeof(InitializationModule))]
    public class LanguageBranchInitialization : IConfigurableModule, IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // Intercept hands the existing registration in as defaultRepository, so every consumer
            // of the interface gets the wrapper, while the real storage work stays with the
            // original.
            context.Services.Intercept<ILanguageBranchRepository>((locator, defaultRepository) => new InterceptedLanguageBranchRepository(defaultRepository));
        }
    }
}
