// Stand-in for the CMS host program: the EPiServer.Cms.Shell.UI.Internal types that the module calls.
namespace EPiServer.Cms.Shell.UI.Internal;

public class ExternalApplicationOptions
{
    public bool OptimizeForDelivery { get; set; }
}
