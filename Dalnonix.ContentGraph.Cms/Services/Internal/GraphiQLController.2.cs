/*
 * Serves the GraphiQL page with a gateway URL that carries the configured single key in its auth
 * query parameter.
 */
using Microsoft.AspNetCore.Mvc;
using Dalnonix.ContentGraph.Cms.Configuration;
using System;
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
    public class GraphiQLController: Controller
    {
        private readonly IOptions<QueryOptions> _options;

        public GraphiQLController(IOptions<QueryOptions> options)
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
            var gatewayAddress = _options.Value.GatewayAddress;


            var singleKey = _options.Value.SingleKey;
            var path = $"app/graphiql?auth={singleKey}";
            var fullUrl = new Uri(new Uri(gatewayAddress), path);

            return fullUrl.AbsoluteUri;
        }
    }
}
