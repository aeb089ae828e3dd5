/*
 * Registers the language branch interception at startup. Whenever ILanguageBranchRepository is
 * resolved, the registered repository is wrapped in InterceptedLanguageBranchRepository, with the
 * index clients, task runner, languages resolver accessor and smooth-deploy store taken from the
 * container. Initialize and Uninitialize do nothing, and all the work is in ConfigureContainer.
 */
using Microsoft.Extensions.DependencyInjection;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// The module dependency makes this run after the platform's web initialization module.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    public class LanguageBranchInitialization : IConfigurableModule
    {
        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        /// <summary>
        /// GetRequiredService throws when a service is missing, so resolving the repository fails
        /// unless all five services are registered.
        /// </summary>
        public void ConfigureContainer(ServiceConfigurationContext context)
            => context.Services.Intercept<ILanguageBranchRepository>(
                (serviceProvider, defaultRepository) => new InterceptedLanguageBranchRepository(
                    defaultRepository,
                    serviceProvider.GetRequiredService<IClient>(),
                    serviceProvider.GetRequiredService<IClientInternal>(),
                    serviceProvider.GetRequiredService<ITaskRunner>(),
                    serviceProvider.GetRequiredService<ServiceAccessor<ILanguagesResolver>>(),
                    serviceProvider.GetRequiredService<ISmoothDeployJobStore>()
                ));
    }
}
