/*
 * Decides whether the current HTTP request targets the Content Delivery API by matching its path
 * against the configured base route joined with three fixed route prefixes. The candidate paths
 * are built once in the constructor from the options. Each call then only checks the current
 * request path against them.
 */
using EPiServer.ContentApi.Cms;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    public class DefaultRequestEvaluator : IRequestEvaluator
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ContentDeliveryApiOptions _deliveryApiOptions;
        private readonly string _contentDeliveryBaseRoute;

        private readonly string[] _contentDeliveryRoutePrefixes = new[]
        {
            "content",
            "contentmanagement",
            "search/content"
        };

        /// <summary>
        /// Case-insensitive, matching the comparison used when testing the request path.
        /// </summary>
        private readonly ISet<string> _contentDeliveryEndpointPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public DefaultRequestEvaluator(IHttpContextAccessor httpContextAccessor,
            ContentDeliveryApiOptions deliveryApiOptions)
        {
            _httpContextAccessor = httpContextAccessor;
            _deliveryApiOptions = deliveryApiOptions;
            // The trailing slash makes the joins below well formed; for example, a base route of
            // "/api" becomes "/api/", giving "/api/content".
            _contentDeliveryBaseRoute = AppendTrailingSlash(_deliveryApiOptions.BaseRoute);

            ConstructContentDeliveryEndpointPaths();
        }

        public bool IsContentDeliveryApiRequest()
        {
            // Returns false when there is no HTTP context, such as in background work, or when the
            // base route is blank.
            if (_httpContextAccessor.HttpContext == null || string.IsNullOrWhiteSpace(_contentDeliveryBaseRoute))
            {
                return false;
            }

            var request = _httpContextAccessor.HttpContext.Request;

            // StartsWithSegments matches whole segments: "/api/content/5" matches "/api/content",
            // while "/api/contentx" does not. "/api/contentmanagement" is therefore matched only
            // by its own entry.
            return _contentDeliveryEndpointPaths.Any(p => request.Path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase));
        }

        private void ConstructContentDeliveryEndpointPaths()
        {
            foreach (var routePrefix in _contentDeliveryRoutePrefixes)
            {
                _contentDeliveryEndpointPaths.Add(_contentDeliveryBaseRoute + routePrefix);
            }
        }

        /// <summary>
        /// A null or empty path is returned unchanged, which leaves the base route blank and makes
        /// IsContentDeliveryApiRequest return false.
        /// </summary>
        private static string AppendTrailingSlash(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            return path[path.Length - 1] == '/'
                ? path
                : path + '/';
        }
    }
}
