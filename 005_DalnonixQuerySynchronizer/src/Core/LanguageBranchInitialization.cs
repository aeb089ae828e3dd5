/*
 * ConfigureContainer wraps the registered ILanguageBranchRepository in
 * InterceptedLanguageBranchRepository. Every other repository call goes through that wrapper to
 * the original. Initialize and Uninitialize do nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Dalnonix.Query.Synchronizer.Core;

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
        context.Services.Intercept<ILanguageBranchRepository>((locator, defaultRepository) => new InterceptedLanguageBranchRepository(defaultRepository));
    }
}
