// Stand-in for the CMS host program: the EPiServer.Shell.UI.Messaging.Internal types that the module calls.
namespace EPiServer.Shell.UI.Messaging.Internal;

public class PushMessenger { }
