/*
 * Builds the query explorer address from the configured gateway address and single key, and
 * renders the Index view with that address as its model.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
    /// <summary>
    /// Controller for rendering the GraphiQL page
    /// </summary>
    internal sealed class GraphiQLController : Controller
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
            var serviceUrl = _options.Value.GatewayAddress;
            var key = _options.Value.SingleKey;
            var path = $"app/graphiql?auth={key}";
            // The relative path replaces the last segment of the gateway path unless it ends in
            // '/', so /a/b becomes /a/app/graphiql and /a/b/ becomes /a/b/app/graphiql. A gateway
            // address that is not absolute makes this constructor throw.
            var graphiQlUrl = new Uri(new Uri(serviceUrl), path);
            return graphiQlUrl.AbsoluteUri;
        }
    }
}
