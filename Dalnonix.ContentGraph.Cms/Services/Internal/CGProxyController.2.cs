/*
 * Forwards GraphQL queries from authorized callers to the content graph gateway. The Query action
 * reads the raw request body and sends it to the gateway's content/v2 endpoint with the configured
 * app key and secret. It adds headers built from the current user's name and roles, then writes
 * the gateway's reply back as JSON. Access is granted by the CGProxyAuthPolicy authorization
 * policy.
 */
#nullable enable
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils;
using Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils.Internal;
using Dalnonix.Query.Base;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authorization;

namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
    [Microsoft.AspNetCore.Authorization.Authorize(Policy = "CGProxyAuthPolicy")]
    public class CGProxyController : Controller
    {
        private readonly IOptions<QueryOptions> _options;
        private readonly ICGUserInfoResolver _userInfoResolver;
        private readonly IGraphQLClientFactory _graphQLClientFactory;

        public CGProxyController(
            IOptions<QueryOptions> options
            , ICGUserInfoResolverProvider userInfoResolverProvider
            , IGraphQLClientFactory graphQLClientFactory)
        {
            _options = options;
            // The user info resolver is fetched only once for each controller instance, at
            // construction.
            _userInfoResolver = userInfoResolverProvider.GetUserInfoResolver();
            _graphQLClientFactory = graphQLClientFactory;
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        public async Task Query()
        {
            string content;

            using (var stream = new StreamReader(this.Request.Body))
            {
                content = await stream.ReadToEndAsync().ConfigureAwait(false);
            }

            // Plain concatenation adds no separator, so the configured address must end with a
            // slash for the path to join correctly.
            var gatewayAddress = _options.Value.GatewayAddress + "content/v2";
            var appKey = _options.Value.AppKey;
            var secret = _options.Value.Secret;

            var userName = _userInfoResolver.UserName;
            var roles = _userInfoResolver.Roles;
            var customRequestHeaders = GetAuthRequestHeaders.GetCustomRequestHeaders(userName, roles);

            // The body is sent as UTF-8 bytes, and the query call returns the result string
            // synchronously.
            var resultString = _graphQLClientFactory.CreateClient(gatewayAddress, appKey, secret)
                .Query(Encoding.UTF8.GetBytes(content), customRequestHeaders);
            this.Response.ContentType = "application/json";
            await this.HttpContext.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(resultString),default);
        }
    }
}
