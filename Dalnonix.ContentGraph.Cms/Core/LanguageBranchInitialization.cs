/*
 * During container setup, replaces every resolved ILanguageBranchRepository with an
 * InterceptedLanguageBranchRepository that wraps the default one. Initialize and Uninitialize do
 * nothing, and the module dependency orders this module after the platform's InitializationModule.
 */
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.ContentGraph.Cms.Core
{
    [InitializableModule]
    [ModuleDependency(typeof(InitializationModule))]
    public class LanguageBranchInitialization : IConfigurableModule
    {
        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            context.Services.Intercept<ILanguageBranchRepository>(
                (locator, defaultRepository) => new InterceptedLanguageBranchRepository(defaultRepository));
        }
    }
}
