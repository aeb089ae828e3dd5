/*
 * Tells whether the current HTTP request targets the content delivery API. At construction it
 * takes the configured base route, ensures it ends with a slash, and appends each route prefix to
 * form the endpoint paths. A request matches when its path starts, segment by segment and ignoring
 * case, with any of them.
 */
using EPiServer.ContentApi.Cms;
using Microsoft.AspNetCore.Http;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Interfaces;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public class DefaultRequestEvaluator : IRequestEvaluator
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ContentDeliveryApiOptions _deliveryApiOptions;
    private readonly string _contentDeliveryBaseRoute;
    private readonly string[] _contentDeliveryRoutePrefixes =
    [
        "content",
        "contentmanagement",
        "search/content"
    ];

    private readonly ISet<string> _contentDeliveryEndpointPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public DefaultRequestEvaluator(
        IHttpContextAccessor httpContextAccessor,
        ContentDeliveryApiOptions deliveryApiOptions)
    {
        _httpContextAccessor = httpContextAccessor;
        _deliveryApiOptions = deliveryApiOptions;
        _contentDeliveryBaseRoute = AppendTrailingSlash(_deliveryApiOptions.BaseRoute);
        ConstructContentDeliveryEndpointPaths();
    }

    public bool IsContentDeliveryApiRequest()
    {
        // With no HTTP context, as outside a request, or with an empty base route, nothing
        // matches.
        if (_httpContextAccessor.HttpContext == null || string.IsNullOrWhiteSpace(_contentDeliveryBaseRoute))
        {
            return false;
        }

        var request = _httpContextAccessor.HttpContext.Request;
        // Example: a base route of "/api/v1" yields "/api/v1/content", so "/api/v1/content/5"
        // matches but "/api/v1/contentx" does not.
        return _contentDeliveryEndpointPaths.Any(p => request.Path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase));
    }

    private void ConstructContentDeliveryEndpointPaths()
    {
        foreach (var prefix in _contentDeliveryRoutePrefixes)
        {
            _contentDeliveryEndpointPaths.Add(_contentDeliveryBaseRoute + prefix);
        }
    }

    private static string AppendTrailingSlash(string path)
    {
        // Null or empty routes are returned unchanged, and IsContentDeliveryApiRequest then treats
        // them as no match.
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        if (path[path.Length - 1] == '/')
        {
            return path;
        }

        return path + '/';
    }
}
