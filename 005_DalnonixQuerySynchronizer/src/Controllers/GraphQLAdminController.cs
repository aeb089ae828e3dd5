using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.Query.Base;
using Dalnonix.Query.Synchronizer.Configuration;
using System.Collections.Generic;

namespace Dalnonix.Query.Synchronizer.Controllers
{
    /// <summary>
    /// Controller for reset account
    /// </summary>
    public class GraphQLAdminController : Controller
    {
        private readonly IOptions<QueryOptions> _options;

        /// <summary>
        /// Constructor injection for IOptions of QueryOptions
        /// </summary>
        public GraphQLAdminController(IOptions<QueryOptions> options)
        {
            _options = options;
        }

        /// <summary>
        /// Return (render) base view (Views/GraphQLAdmin/Index)
        /// </summary>
        /// <returns>Base view</returns>
        public ActionResult Index()
        {            
            return View("Index");
        }

        /// <summary>
        /// Http Delete method, Reset account
        /// </summary>
        /// <returns>Resetting result</returns>
        [HttpDelete]
        public string ResetAccount()
        {
            var contentRepoUrl = _options.Value.BaseAddress + "/content/v2";
            var appKey = _options.Value.AppKey;
            var secret = _options.Value.Secret;

            var client = new GraphQLClient(contentRepoUrl, appKey, secret);
            var query = @"
                mutation { 
                    resetAccount
                }
            ";

            return client.Query(query, new { }, new Dictionary<string, string>()
                {
                    { "RemoveAllData", "true"}
                });
        }
    }
}
