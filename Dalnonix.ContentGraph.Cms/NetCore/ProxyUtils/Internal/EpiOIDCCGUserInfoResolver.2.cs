/*
 * Exposes the user name and the values of claims typed literally "role" from the principal
 * captured from the HTTP context at construction, so an instance reflects only that request.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
namespace Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils.Internal
{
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
}
