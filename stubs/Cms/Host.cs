// Stand-in for the CMS host program: what the CMS registers in the container beside a module's
// own services, and the start that runs the initialization modules. AddCmsHost registers the
// in-memory content database and the CMS services, the classes marked [ServiceConfiguration] and
// [Options] in the given assemblies, the edit interface's [SearchProvider] and [MenuProvider]
// classes, a ServiceAccessor for each one their constructors ask for, and a scheduled job for each
// [ScheduledPlugIn] class.
using System.Reflection;
using EPiServer.Cms.Shell;
using EPiServer.Cms.Shell.UI.Internal;
using EPiServer.ContentApi.Cms;
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Internal;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Internal;
using EPiServer.ContentApi.Core.Tracking;
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using EPiServer.Shell.UI.Messaging.Internal;
using EPiServer.Util;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace EPiServer.ServiceLocation;

public static class CmsHostServiceCollectionExtensions
{
    public static IServiceCollection AddCmsHost(this IServiceCollection services, params Assembly[] moduleAssemblies)
    {
        // What the module registered itself is kept; the [ServiceConfiguration] scan adds the rest,
        // every implementation of a service it finds.
        var registered = services.Select(d => d.ServiceType).ToHashSet();
        services.AddSingleton<ActivityLog>().Forward<ActivityLog, IActivityQueryService>().Forward<ActivityLog, IActivityRepository>();
        services.AddSingleton<InMemoryContentStore>();
        foreach (var contract in typeof(InMemoryContentStore).GetInterfaces())
        {
            services.AddSingleton(contract, provider => provider.GetRequiredService<InMemoryContentStore>());
        }

        services.AddSingleton<IBlobFactory, BlobFactory>();
        services.AddSingleton<ISynchronizedObjectInstanceCache, SynchronizedObjectInstanceCache>();
        services.AddSingleton<DynamicDataStoreFactory>();
        services.AddSingleton<IScheduledJobRepository>(new ScheduledJobRepository(moduleAssemblies.Append(typeof(DelayedPublishJob).Assembly)));
        services.AddSingleton<IScheduledJobExecutor, ScheduledJobExecutor>();
        services.AddSingleton<LocalizationService>();
        services.AddSingleton<PushMessenger>();
        services.AddSingleton<UIDescriptorRegistry>();
        services.AddSingleton<EditUrlResolver>();
        services.AddSingleton(_ => SystemDefinition.Current);
        services.AddSingleton<IBackgroundContextFactory, BackgroundContextFactory>();
        services.AddSingleton<IRootServiceScopeFactory, RootServiceScopeFactory>();

        services.AddSingleton<ConverterResolver>().Forward<ConverterResolver, IContentConverterResolver>().Forward<ConverterResolver, IPropertyConverterResolver>();
        services.AddSingleton<IPropertyConverterProvider, DefaultPropertyConverter>();
        services.AddSingleton<IContentConverterProvider, DefaultContentConverterProvider>();
        services.AddSingleton<DefaultContentConverter>();
        services.AddSingleton<ContentLoaderService>();
        services.AddSingleton<UrlResolverService>();
        services.AddSingleton<ReflectionService>();
        services.AddSingleton<TypeModelResolver>();
        services.AddSingleton<ContentTypeResolver>();
        services.AddSingleton<IContentModelReferenceConverter, ContentModelReferenceConverter>();
        services.AddSingleton<ISiteDefinitionConverter, SiteDefinitionConverter>();
        services.AddSingleton<IContentApiTrackingContextAccessor, ContentApiTrackingContextAccessor>();
        services.AddSingleton<IContentApiModelFilter, ExpandMasterLanguageModelFilter>();
        AddOptionsValue<ContentApiOptions>(services);
        AddOptionsValue<ProtectedModuleOptions>(services);
        AddOptionsValue<UIOptions>(services);
        AddOptionsValue<ExternalApplicationOptions>(services);
        AddOptionsValue<ContentDeliveryApiOptions>(services);
        AddOptionsValue<ActivityOptions>(services);
        services.AddHttpContextAccessor();

        var types = moduleAssemblies.SelectMany(a => a.GetTypes()).ToList();
        foreach (var type in types.Where(t => !t.IsAbstract))
        {
            foreach (var configuration in type.GetCustomAttributes<ServiceConfigurationAttribute>())
            {
                var lifetime = configuration.Lifecycle switch
                {
                    ServiceInstanceScope.Singleton => ServiceLifetime.Singleton,
                    ServiceInstanceScope.Scoped => ServiceLifetime.Scoped,
                    _ => ServiceLifetime.Transient
                };
                var serviceType = configuration.ServiceType ?? type;
                if (serviceType == type)
                {
                    services.TryAdd(new ServiceDescriptor(type, type, lifetime));
                }
                else if (!registered.Contains(serviceType))
                {
                    services.TryAddEnumerable(new ServiceDescriptor(serviceType, type, lifetime));
                }
            }

            if (type.GetCustomAttribute<EPiServer.Shell.Search.SearchProviderAttribute>() != null)
            {
                services.AddTransient(typeof(EPiServer.Shell.Search.ISearchProvider), type);
            }

            if (type.GetCustomAttribute<EPiServer.Shell.Navigation.MenuProviderAttribute>() != null)
            {
                services.AddTransient(typeof(EPiServer.Shell.Navigation.IMenuProvider), type);
            }

            if (type.GetCustomAttribute<OptionsAttribute>() != null)
            {
                typeof(CmsHostServiceCollectionExtensions).GetMethod(nameof(AddOptionsValue), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(type).Invoke(null, [services]);
            }
        }

        var accessed = types.SelectMany(t => t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            .SelectMany(c => c.GetParameters())
            .Select(p => p.ParameterType)
            .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ServiceAccessor<>) && t.GetGenericArguments()[0].IsClass | t.GetGenericArguments()[0].IsInterface)
            .Distinct();
        foreach (var accessor in accessed)
        {
            typeof(ServiceCollectionExtensions).GetMethod(nameof(ServiceCollectionExtensions.AddServiceAccessor))!.MakeGenericMethod(accessor.GetGenericArguments()[0]).Invoke(null, [services]);
        }

        var engine = new InitializationEngine(InitializationEngine.FindModules(moduleAssemblies));
        engine.ConfigureContainer(services);
        services.AddSingleton(engine);
        services.Insert(0, ServiceDescriptor.Singleton<IHostedService, CmsInitializationService>());
        return services;
    }

    private static void AddOptionsValue<T>(IServiceCollection services) where T : class
    {
        services.AddOptions<T>();
        services.TryAddSingleton(provider => provider.GetRequiredService<IOptions<T>>().Value);
    }

    /// <summary>Sets the service locator and the CMS log manager's logger factory, and runs the initialization modules as the host starts, before the other hosted services.</summary>
    private sealed class CmsInitializationService : IHostedService
    {
        private readonly InitializationEngine _engine;
        private readonly IServiceProvider _serviceProvider;

        public CmsInitializationService(InitializationEngine engine, IServiceProvider serviceProvider)
        {
            _engine = engine;
            _serviceProvider = serviceProvider;
            ServiceLocator.SetServiceProvider(serviceProvider);
            EPiServer.Logging.LogManager.LoggerFactory = serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _engine.Initialize(_serviceProvider);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _engine.Uninitialize();
            return Task.CompletedTask;
        }
    }

    private sealed class DefaultContentConverterProvider(DefaultContentConverter converter) : IContentConverterProvider
    {
        public int SortOrder => 0;
        public IContentConverter Resolve(IContent content) => converter;
    }
}

/// <summary>The scheduled jobs, in memory: one per [ScheduledPlugIn] class of the given assemblies.</summary>
internal sealed class ScheduledJobRepository : IScheduledJobRepository
{
    private readonly List<ScheduledJob> _jobs;

    public ScheduledJobRepository(IEnumerable<Assembly> assemblies)
    {
        // Jobs and any state saved to them last only as long as this instance, while the CMS keeps
        // scheduled jobs in its database. A job whose attribute GUID does not parse gets a new ID
        // on each start, so its ID changes from run to run.
        _jobs = assemblies.Distinct().SelectMany(a => a.GetTypes())
            .Select(t => (Type: t, PlugIn: t.GetCustomAttribute<ScheduledPlugInAttribute>()))
            .Where(j => j.PlugIn != null)
            .Select(j => new ScheduledJob
            {
                ID = Guid.TryParse(j.PlugIn.GUID, out var id) ? id : Guid.NewGuid(),
                Name = j.PlugIn.DisplayName ?? j.Type.Name,
                TypeName = j.Type.FullName,
                AssemblyName = j.Type.Assembly.GetName().Name,
                IsEnabled = j.PlugIn.DefaultEnabled
            })
            .ToList();
    }

    public ScheduledJob Get(Guid id)
    {
        lock (_jobs) return _jobs.FirstOrDefault(j => j.ID == id);
    }

    public IEnumerable<ScheduledJob> List()
    {
        lock (_jobs) return _jobs.ToList();
    }

    public void Save(ScheduledJob job)
    {
        lock (_jobs)
        {
            _jobs.RemoveAll(j => j.ID == job.ID);
            _jobs.Add(job);
        }
    }
}
