/*
 * Renders the GraphiQL page. It passes the view an absolute URL built from the configured base
 * address, with the single key in the auth query parameter.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.Query.Synchronizer.Configuration;
using System;

namespace Dalnonix.Query.Synchronizer.Services
{
    public class GraphiQLController : Controller
    {
        private readonly IOptions<QueryOptions> _options;

        /// <summary>
        /// Constructor injection for IOptions of QueryOptions
        /// </summary>
        public GraphiQLController(IOptions<QueryOptions> options)
        {
            _options = options;
        }

        /// <summary>
        /// Return (render) base view
        /// </summary>
        /// <returns>Base view</returns>
        public ActionResult Index()
        {
            string redirectUrl = GetGraphiQlUrl();

            return View("Index", redirectUrl);
        }

        private string GetGraphiQlUrl()
        {
            var contentRepoBaseUrl = _options.Value.BaseAddress;
            string singleKey = _options.Value.SingleKey;
            // The relative path is resolved by Uri rules. If the base path has no trailing slash,
            // its last segment is replaced by "app/graphiql". A BaseAddress that is not an
            // absolute URI makes the Uri constructor throw.
            var fullUrl = new Uri(new Uri(contentRepoBaseUrl), $"app/graphiql?auth={singleKey}");
            return fullUrl.AbsoluteUri;
        }
    }
}
