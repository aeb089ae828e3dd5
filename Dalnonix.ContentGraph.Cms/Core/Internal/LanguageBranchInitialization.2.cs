/*
 * Replaces the registered ILanguageBranchRepository with an InterceptedLanguageBranchRepository
 * that wraps the original, so disabling a language also closes its index; the module only
 * configures the container.
 */
using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Declares a dependency on the CMS web initialization module, so that module is initialized
    /// first.
    /// </summary>
    [ModuleDependency(typeof(global::EPiServer.Web.InitializationModule))]
    [InitializableModule]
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
            // The locator argument goes unused because the wrapper's one-argument constructor
            // resolves its own dependencies.
            context.Services.Intercept<ILanguageBranchRepository>(
                (locator, defaultRepository) => {
                    return new InterceptedLanguageBranchRepository(defaultRepository);
                });
        }
    }
}
