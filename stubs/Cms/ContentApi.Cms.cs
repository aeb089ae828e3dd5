// Stand-in for the CMS host program: the EPiServer.ContentApi.Cms types that the module calls.
namespace EPiServer.ContentApi.Cms;

public class ContentDeliveryApiOptions
{
    public string BaseRoute { get; set; } = "/api/episerver/";
}
