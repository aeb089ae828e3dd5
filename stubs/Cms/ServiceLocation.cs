// Stand-in for the CMS host program: the EPiServer.ServiceLocation types that the module calls.
// The container is Microsoft.Extensions.DependencyInjection; AddCmsHost (Host.cs) registers the
// classes marked [ServiceConfiguration] and sets ServiceLocator.Current.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EPiServer.ServiceLocation;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ServiceConfigurationAttribute : Attribute
{
    public ServiceConfigurationAttribute() { }

    public ServiceConfigurationAttribute(Type serviceType) => ServiceType = serviceType;

    public Type ServiceType { get; set; }

    public ServiceInstanceScope Lifecycle { get; set; }
}

public enum ServiceInstanceScope { Default, Transient, Singleton, Scoped }

/// <summary>The container as the CMS hands it out: services by type.</summary>
public interface IServiceLocator : IServiceProvider
{
    T GetInstance<T>();
    bool TryGetExistingInstance<T>(out T instance);
}

public static class ServiceLocator
{
    public static IServiceLocator Current { get; private set; }

    public static void SetServiceProvider(IServiceProvider serviceProvider) => Current = new Locator(serviceProvider);

    private sealed class Locator(IServiceProvider provider) : IServiceLocator
    {
        public object GetService(Type serviceType) => provider.GetService(serviceType);
        public T GetInstance<T>() => provider.GetInstance<T>();
        public bool TryGetExistingInstance<T>(out T instance) => provider.TryGetExistingInstance(out instance);
    }
}

public static class ServiceProviderExtensions
{
    public static T GetInstance<T>(this IServiceProvider serviceProvider) => serviceProvider.GetRequiredService<T>();

    public static bool TryGetExistingInstance<T>(this IServiceProvider serviceProvider, out T instance)
    {
        instance = serviceProvider.GetService<T>();
        return instance != null;
    }
}

/// <summary>A service resolved from the current container at first use.</summary>
public struct Injected<T>
{
    private T _service;

    public T Service => _service ??= ServiceLocator.Current.GetInstance<T>();
}

public delegate T ServiceAccessor<out T>();

/// <summary>Opens a service scope for work that runs outside a request.</summary>
public interface IBackgroundContextFactory
{
    IDisposable Create();
}

internal sealed class BackgroundContextFactory(IServiceScopeFactory scopeFactory) : IBackgroundContextFactory
{
    public IDisposable Create() => scopeFactory.CreateScope();
}

/// <summary>Marks an options class that the container serves bound to its defaults.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class OptionsAttribute : Attribute { }

public interface IRootServiceScopeFactory : IServiceScopeFactory { }

internal sealed class RootServiceScopeFactory(IServiceScopeFactory scopeFactory) : IRootServiceScopeFactory
{
    public IServiceScope CreateScope() => scopeFactory.CreateScope();
}

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddServiceAccessor<T>(this IServiceCollection services) where T : class
    {
        services.TryAddTransient<ServiceAccessor<T>>(provider => () => provider.GetRequiredService<T>());
        return services;
    }

    public static IServiceCollection Forward<TService, TForward>(this IServiceCollection services)
        where TService : class, TForward where TForward : class
    {
        services.AddSingleton<TForward>(provider => provider.GetRequiredService<TService>());
        return services;
    }

    public static IServiceCollection TryForward<TService, TForward>(this IServiceCollection services)
        where TService : class, TForward where TForward : class
    {
        services.TryAddSingleton<TForward>(provider => provider.GetRequiredService<TService>());
        return services;
    }

    /// <summary>Wraps the last registration of TService with the given decorator.</summary>
    public static IServiceCollection Intercept<TService>(this IServiceCollection services, Func<IServiceProvider, TService, TService> interceptor)
        where TService : class
    {
        var inner = services.LastOrDefault(d => d.ServiceType == typeof(TService));
        if (inner == null)
        {
            return services;
        }

        services.Remove(inner);
        services.Add(new ServiceDescriptor(typeof(TService), provider => interceptor(provider, (TService)Create(provider, inner)), inner.Lifetime));
        return services;
    }

    private static object Create(IServiceProvider provider, ServiceDescriptor descriptor) =>
        descriptor.ImplementationInstance
        ?? descriptor.ImplementationFactory?.Invoke(provider)
        ?? ActivatorUtilities.CreateInstance(provider, descriptor.ImplementationType);
}
