// Stand-in for the CMS host program: the EPiServer.Shell.Navigation types that the module calls.
namespace EPiServer.Shell.Navigation;

public class MenuItem { }
public class MenuProviderAttribute : Attribute { }
public interface IMenuProvider { }
public interface IEPiProductMenuProvider { }
