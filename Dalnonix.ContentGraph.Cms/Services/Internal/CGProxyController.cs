/*
 * Forwards GraphQL queries from users passing CGProxyAuthPolicy to the query service. The raw
 * request body goes through IClient with custom headers built from the resolved user name, roles
 * and the expired-content option. The service's string reply is written back as JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils;
using Dalnonix.ContentGraph.Cms.NetCore.ProxyUtils.Internal;
using Dalnonix.Query.Base;
using System.Text;

using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.Services.Internal;

[Authorize(Policy = "CGProxyAuthPolicy")]
internal sealed class CGProxyController : Controller
{
    private readonly ICGUserInfoResolver _userInfoResolver;

    private readonly IClient _client;

    private readonly QueryOptions _queryOptions;

    public CGProxyController(ICGUserInfoResolverProvider userInfoResolverProvider, IClient client, IOptions<QueryOptions> queryOptions)
    {
        _userInfoResolver = userInfoResolverProvider.GetUserInfoResolver();
        _client = client;
        // Missing options fall back to a new QueryOptions, so IncludeExpiredContentInEditorSearch
        // takes its default value.
        QueryOptions queryOptions2 = queryOptions?.Value;
        if (queryOptions2 == null)
        {
            queryOptions2 = new QueryOptions();
        }

        _queryOptions = queryOptions2;
    }

    [HttpPost]
    public async Task Query(CancellationToken cancellationToken)
    {
        string query;
        // The body is read whole as the query text; disposing the reader also disposes the request
        // body stream.
        using (StreamReader streamReader = new StreamReader(base.Request.Body))
        {
            query = await streamReader.ReadToEndAsync();
        }
        string result = await _client.QueryAsync(query, new object(), GetAuthRequestHeaders.GetCustomRequestHeaders(_userInfoResolver.UserName, _userInfoResolver.Roles, _queryOptions.IncludeExpiredContentInEditorSearch), null, cancellationToken);
        base.Response.ContentType = "application/json";
        // The reply is encoded as UTF-8 and written straight to the response body instead of
        // returning an action result.
        await base.HttpContext.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(result), cancellationToken);
    }
}
