/*
 * Registers the query synchronizer with the service container. AddContentGraph reads gateway
 * settings from configuration and passes them as an options delegate to AddCmsQuerySynchronizer,
 * which does the actual registration. That method adds the content delivery API, three singleton
 * serializer and sender services, the QueryOptions binding and a protected shell module entry.
 */
using System;
using System.Linq;
using EPiServer.ContentApi.Cms;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Query.Synchronizer.Configuration;
using Dalnonix.Query.Synchronizer.Core;

namespace EPiServer.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddContentGraph(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            // Every setting is read from the "Dalnonix:ContentGraph" section. A missing key comes
            // back as null, and nothing here checks for it.
            var queryOptions = configuration.GetSection("Dalnonix:ContentGraph");

            // The lambda is stored rather than run here. The configuration values are read when
            // QueryOptions is first resolved.
            return services.AddCmsQuerySynchronizer(options =>
            {
                options.BaseAddress = queryOptions["GatewayAddress"];
                options.AppKey = queryOptions["AppKey"];
                options.Secret = queryOptions["Secret"];
                options.SingleKey = queryOptions["SingleKey"];
            });
        }

        public static IServiceCollection AddCmsQuerySynchronizer(this IServiceCollection services, Action<QueryOptions> configureOptions)
        {
            services.AddContentDeliveryApi();

            // Singletons share one instance across every consumer for the application's lifetime.
            services.AddSingleton<LoggingSender>();
            services.AddSingleton<ContentTypeSerializer>();
            services.AddSingleton<ContentSerializer>();

            services.AddOptions<QueryOptions>()
                    .Configure(configureOptions);

            services.Configure<ProtectedModuleOptions>(
                protectedModule =>
                {
                    // Names are compared case-insensitively, so calling this twice, or an existing
                    // entry with other casing, adds no duplicate module.
                    if (!protectedModule.Items.Any(i => i.Name.Equals("Dalnonix.Query.Synchronizer.Net5", StringComparison.OrdinalIgnoreCase)))
                    {
                        protectedModule.Items.Add(new ModuleDetails { Name = "Dalnonix.Query.Synchronizer.Net5" });
                    }
                });

            return services;
        }
    }
}
