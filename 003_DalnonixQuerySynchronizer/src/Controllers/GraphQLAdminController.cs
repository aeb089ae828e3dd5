/*
 * Serves the admin page and an HTTP DELETE action that sends a resetAccount GraphQL mutation to
 * the content endpoint under the configured base address, authenticating with the app key and
 * secret.
 */
using System.Collections.Generic;
using System.Web.Mvc;

using Dalnonix.Query.Base;
using Dalnonix.Query.Synchronizer.Configuration;

namespace Dalnonix.Query.Synchronizer.Controllers
{
    public class GraphQLAdminController : Controller
    {
        private readonly QueryOptions _options;

        public GraphQLAdminController(QueryOptions options)
        {
            _options = options;
        }

        public ActionResult Index()
        {
            return View("Index");
        }

        [HttpDelete]
        public string ResetAccount()
        {
            var graphQlClient = new GraphQLClient($"{_options.BaseAddress}/content/v2", _options.AppKey, _options.Secret);

            var query = @"
                mutation { 
                    resetAccount
                }
            ";

            // The RemoveAllData pair is passed alongside an empty variables object, and the
            // response text is returned unparsed whether it reports success or an error.
            var responseText = graphQlClient.Query(query, new { }, new Dictionary<string, string> { { "RemoveAllData", "true" } });

            return responseText;
        }
    }
}
