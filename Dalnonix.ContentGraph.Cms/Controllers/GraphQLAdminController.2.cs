/*
 * Two MVC controllers back admin screens for the content graph service. GraphQLAdminController
 * renders its index view and, on an HTTP DELETE, builds a Client from the configured gateway
 * address, app key and secret to purge content types and data, reducing the outcome to one message
 * string. JournalController uses an injected IClient to return journal text and to render an
 * indexing job status view, with response caching disabled on both of its actions.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Responses;
using EPiServer.Framework.Web;
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.Controllers
{
    public class GraphQLAdminController : Controller
    {
        private readonly QueryOptions _options;

        public GraphQLAdminController(IOptions<QueryOptions> options)
        {
            // Options are read once here, so configuration changes after construction do not reach
            // ResetAccount.
            _options = options.Value;
        }

        public ActionResult Index()
        {
            return View("Index");
        }

        [HttpDelete]
        public async Task<string> ResetAccount()
        {
            var gatewayAddress = _options.GatewayAddress;
            var appKey = _options.AppKey;
            var secret = _options.Secret;

            // A new client is built on each call from the stored options instead of being
            // injected.
            var client = new Client(gatewayAddress, appKey, secret);
            var responseMessage = "Your account has been reset successfully!";
            var response = await client.PurgeContentTypeAndDataAsync();
            // A 404 status from the purge still returns the success text.
            if (response.Error?.Status == 404)
                return responseMessage;

            // Any other error returns the error message, which is null if the response carries no
            // Error object.
            return response.Result == Result.Error ? response.Error?.Message : responseMessage;
        }
    }

    public class JournalController : Controller
    {
        private readonly IClient _client;
        private readonly EPiServer.Shell.Modules.ProtectedModuleOptions _protectedModuleOptions;
        public JournalController(IClient client, EPiServer.Shell.Modules.ProtectedModuleOptions protectedModuleOptions)
        {
            _client = client;
            _protectedModuleOptions = protectedModuleOptions;
        }

        [HttpGet, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true), ActionName("Stream")]
        public async Task<string> GetJournalEvents(string journalId)
        {
            var result = await _client.GetJournalDataAsync(journalId);
            // On failure the caller gets the error message as plain text instead of journal data.
            return result.Result == Result.Success ? result.Value : result.Error?.Message;
        }

        [HttpGet, ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public async Task<ActionResult> Status(string jobId)
        {
            var response = await _client.GetIndexingJobResult(jobId);
            ViewBag.JobResult = response.Value;
            ViewBag.JobId =  jobId;
            ViewBag.RootPath =  _protectedModuleOptions.GetRootPath();
            return View("Status");
        }
    }
}
