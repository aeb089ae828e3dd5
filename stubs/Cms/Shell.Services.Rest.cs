// Stand-in for the CMS host program: the EPiServer.Shell.Services.Rest types that the module calls.
using Microsoft.AspNetCore.Mvc;

namespace EPiServer.Shell.Services.Rest;

/// <summary>Names the REST store a controller serves; the stand-in routes its actions at "stores/{name}/{action}".</summary>
[AttributeUsage(AttributeTargets.Class)]
public class RestStoreAttribute : RouteAttribute
{
    public RestStoreAttribute(string storeName) : base("stores/" + storeName + "/{action}") { StoreName = storeName; }
    public string StoreName { get; }
}

public class RestResult : JsonResult
{
    public RestResult(object data) : base(data) { Data = data; }
    public object Data { get; }
}

public abstract class RestControllerBase : Controller
{
    protected virtual RestResult Rest(object data) => new(data);
}
