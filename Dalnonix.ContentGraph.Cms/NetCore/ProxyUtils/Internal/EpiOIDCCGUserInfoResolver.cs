/*
 * Reads the user name and every claim of type "role" from the HTTP context's principal, which is
 * captured once when the resolver is constructed.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils.Internal;

public class EpiOIDCCGUserInfoResolver : ICGUserInfoResolver
{
    private readonly ClaimsPrincipal User;

    public EpiOIDCCGUserInfoResolver(IHttpContextAccessor contextAccessor)
    {
        User = contextAccessor.HttpContext.User;
    }

    public string UserName => User.Identity?.Name;
    public IEnumerable<string> Roles => User.Claims.Where(c => c.Type == "role").Select(c => c.Value).ToList();
}
