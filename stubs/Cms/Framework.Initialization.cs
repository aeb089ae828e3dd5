// Stand-in for the CMS host program: the EPiServer.Framework.Initialization types that the module
// calls. The engine runs the [InitializableModule] classes it is given in dependency order.
using System.Reflection;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Framework.Initialization;

public enum HostType { Undefined, WebApplication, TestFramework, Service, Installer }

public class InitializationEngine
{
    private readonly List<object> _modules;

    /// <summary>
    /// No assemblies are scanned here: only the given types are created, one instance each, in
    /// dependency order. The CMS host finds its modules by scanning for them.
    /// </summary>
    public InitializationEngine(IEnumerable<Type> moduleTypes, HostType hostType = HostType.WebApplication)
    {
        HostType = hostType;
        _modules = Sort(moduleTypes.ToList()).Select(Activator.CreateInstance).ToList();
    }

    public HostType HostType { get; }

    public ServiceLocatorContext Locate { get; private set; }

    public event EventHandler InitComplete;

    /// <summary>The module types in the given assemblies, found by [InitializableModule].</summary>
    public static IEnumerable<Type> FindModules(params Assembly[] assemblies) =>
        assemblies.SelectMany(a => a.GetTypes()).Where(t => t.GetCustomAttribute<InitializableModuleAttribute>() != null);

    public void ConfigureContainer(IServiceCollection services)
    {
        var context = new ServiceConfigurationContext(services);
        foreach (var module in _modules.OfType<IConfigurableModule>())
        {
            module.ConfigureContainer(context);
        }
    }

    public void Initialize(IServiceProvider serviceProvider)
    {
        Locate = new ServiceLocatorContext(serviceProvider);
        foreach (var module in _modules.OfType<IInitializableModule>())
        {
            module.Initialize(this);
        }

        InitComplete?.Invoke(this, EventArgs.Empty);
    }

    public void Uninitialize()
    {
        foreach (var module in _modules.OfType<IInitializableModule>().Reverse())
        {
            module.Uninitialize(this);
        }
    }

    /// <summary>Puts every module after the modules it names in [ModuleDependency].</summary>
    private static IEnumerable<Type> Sort(List<Type> types)
    {
        var sorted = new List<Type>();
        void Visit(Type type)
        {
            if (sorted.Contains(type) || !types.Contains(type))
            {
                return;
            }

            foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>().SelectMany(d => d.Dependencies))
            {
                Visit(dependency);
            }

            sorted.Add(type);
        }

        types.ForEach(Visit);
        return sorted;
    }
}

public class ServiceLocatorContext(IServiceProvider serviceProvider)
{
    public IServiceProvider Advanced { get; } = serviceProvider;
}

public class ServiceConfigurationContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}
