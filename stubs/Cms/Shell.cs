// Stand-in for the CMS host program: the EPiServer.Shell types that the module calls.
namespace EPiServer.Shell;

public class ShellInitialization { }
public class UIDescriptorRegistry { }
public interface ISortable
{
    int SortOrder { get; }
}
