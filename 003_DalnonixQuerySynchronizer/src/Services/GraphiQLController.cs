/*
 * Renders the GraphiQL view with a URL built by resolving app/graphiql against the configured base
 * address and passing the single key as the auth query parameter.
 */
using System;
using System.Web.Mvc;
using Dalnonix.Query.Synchronizer.Configuration;

namespace Dalnonix.Query.Synchronizer.Services
{
    public class GraphiQLController : Controller
    {
        private readonly QueryOptions _options;

        public GraphiQLController(QueryOptions options) 
        {
            _options = options;
        }

        public ActionResult Index()
        {
            var graphiQLUrl = GetGraphiQlUrl();
            return View("Index", graphiQLUrl);
        }

        private string GetGraphiQlUrl()
        {
            // Standard Uri resolution applies, so a base path that does not end in a slash loses
            // its last segment.
            var graphiQlUri = new Uri(new Uri(_options.BaseAddress), $"app/graphiql?auth={_options.SingleKey}");

            return graphiQlUri.AbsoluteUri;
        }
    }
}
