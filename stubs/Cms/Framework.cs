// Stand-in for the CMS host program: the EPiServer.Framework types that the module calls.
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

namespace EPiServer.Framework;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ModuleDependencyAttribute(params Type[] dependencies) : Attribute
{
    public Type[] Dependencies { get; } = dependencies;
}

[AttributeUsage(AttributeTargets.Class)]
public class InitializableModuleAttribute : Attribute { }

public interface IInitializableModule
{
    void Initialize(InitializationEngine context);

    void Uninitialize(InitializationEngine context);
}

public interface IConfigurableModule : IInitializableModule
{
    void ConfigureContainer(ServiceConfigurationContext context);
}

public static class Validator
{
    public static void ThrowIfNull(string name, object value)
    {
        if (value == null) throw new ArgumentNullException(name);
    }
}
