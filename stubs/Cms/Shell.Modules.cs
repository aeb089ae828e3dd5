// Stand-in for the CMS host program: the EPiServer.Shell.Modules types that the module calls.
using EPiServer.Framework.Web.Resources;

namespace EPiServer.Shell.Modules;

public class ProtectedModuleOptions
{
    public string RootPath { get; set; } = "~/EPiServer/";

    public IList<ModuleDetails> Items { get; } = new List<ModuleDetails>();
}

public class ModuleDetails
{
    public string Name { get; set; }
}

public class ShellModule(string name, string routeBasePath, string resourceBasePath)
{
    public string Name { get; } = name;

    public string RouteBasePath { get; } = routeBasePath;

    public string ResourceBasePath { get; } = resourceBasePath;

    public virtual ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService) =>
        new(this, clientResourceService);
}

/// <summary>The shell modules the host has loaded.</summary>
public class ModuleTable
{
    public IList<ShellModule> Modules { get; } = new List<ShellModule>();
}
