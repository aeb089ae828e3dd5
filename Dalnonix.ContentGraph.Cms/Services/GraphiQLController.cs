/*
 * Serves the GraphiQL page. The view receives an absolute URL to the remote "app/graphiql"
 * endpoint, built from the configured base address, with the single key as the auth parameter and
 * the experimental flag written as "true" or "false".
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.Services
{
    public class GraphiQLController : Controller
    {
        private readonly IOptions<QueryOptions> _options;
        public GraphiQLController(IOptions<QueryOptions> options)
        {
            _options = options;
        }

        public ActionResult Index()
        {
            var graphiqlUrl = GetGraphiQlUrl();
            return View("Index", graphiqlUrl);
        }
        private string GetGraphiQlUrl()
        {
            var baseAddress = _options.Value.BaseAddress;
            var key = _options.Value.SingleKey;
            var isExperimentalEnabled = _options.Value.EnableExperimental ? "true" : "false";
            var relativeUrl = $"app/graphiql?" +
         $"auth={key}&" +
         $"experimental={isExperimentalEnabled}";
            // The relative part is resolved by standard Uri rules, so a base address with a path
            // but no trailing slash loses its last segment. A relative or malformed base address
            // makes the Uri constructor throw.
            var finalUrl = new Uri(new Uri(baseAddress), relativeUrl);
            return finalUrl.AbsoluteUri;
        }
    }
}
