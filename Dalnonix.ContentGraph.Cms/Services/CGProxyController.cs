/*
 * Forwards GraphQL queries from users who pass the "CGProxyAuthPolicy" policy to the remote
 * content graph service. The POST action reads the raw request body and builds the v2 content
 * endpoint from the configured options. It adds headers carrying the current user's name and
 * roles, then sends the body through a client from the factory using the configured app key and
 * secret. The returned string is written back unchanged as a JSON response.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore;
using Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Services
{
    [Authorize(Policy = "CGProxyAuthPolicy")]
    public class CGProxyController : Controller
    {
        private readonly IOptions<QueryOptions> _options;
        private readonly ICGUserInfoResolver _userInfoResolver;
        private readonly IGraphQLClientFactory _graphQLClientFactory;
        public CGProxyController(IOptions<QueryOptions> options, ICGUserInfoResolverProvider userInfoResolverProvider, IGraphQLClientFactory graphQLClientFactory)
        {
            _options = options;
            // The resolver is chosen once per controller instance; its UserName and Roles are read
            // when Query runs.
            _userInfoResolver = userInfoResolverProvider.GetUserInfoResolver();
            _graphQLClientFactory = graphQLClientFactory;
        }
        
        [HttpPost]
        public async Task Query()
        {
            var requestBody = string.Empty;
            using (var stream = new StreamReader(Request.Body))
            {
                requestBody = await stream.ReadToEndAsync();
            }
            // For a base address {base}, this gives {base}/content/v2, or
            // {base}/content/v2?experimental=true when experimental features are enabled.
            var baseAddress = _options.Value.BaseAddress + "/content/v2";
            if(_options.Value.EnableExperimental)
            {
                baseAddress += "?experimental=true";
            }
            var appKey = _options.Value.AppKey;
            var secret = _options.Value.Secret;
            var userName = _userInfoResolver.UserName;
            var roles = _userInfoResolver.Roles;
            var headers = GetAuthRequestHeaders.GetCustomRequestHeaders(userName, roles);
            // The body is re-encoded as UTF-8 bytes for the client, and the client's string result
            // is encoded as UTF-8 again for the response.
            var gqlResponse = _graphQLClientFactory.CreateClient(baseAddress, appKey, secret).Query(Encoding.UTF8.GetBytes(requestBody), headers);
            
            Response.ContentType = "application/json";
            await HttpContext.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(gqlResponse));
        }
    }
}
