// Stand-in for the CMS host program: the EPiServer.Framework.Web.Resources types that the module calls.
using EPiServer.Shell.Modules;

namespace EPiServer.Framework.Web.Resources;

/// <summary>Client scripts and styles the host renders; the stand-in has none.</summary>
public interface IClientResourceService { }

public class ModuleViewModel(ShellModule module, IClientResourceService clientResourceService)
{
    public string ModuleName => module.Name;

    public IClientResourceService ClientResources { get; } = clientResourceService;
}
