// Stand-in for the CMS host program: the EPiServer.Initialization types that the module calls.
namespace EPiServer.Initialization;

public class CmsCoreInitialization { }
