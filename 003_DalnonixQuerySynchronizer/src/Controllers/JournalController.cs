/*
 * Exposes journal and indexing-job data from the query client over HTTP. The stream route returns
 * a journal's text or the error message, the status route returns a job result as JSON, and Status
 * renders a view that carries the job id.
 */
using System.Threading.Tasks;
using System.Web.Mvc;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;

namespace Dalnonix.Query.Synchronizer.Controllers
{
    public class JournalController : Controller
    {
        private readonly IClient _client;

        public JournalController(IClient client)
        {
            _client = client;
        }

        [Route("journal/stream/{journalId}")]
        [HttpGet]
        public async Task<string> GetJournalEvents(string journalId)
        {
            var result = await _client.GetJournalDataAsync(journalId);
            // On any non-Ok result the error message is returned instead, which is null when no
            // error object is present.
            return result.Result == Base.Api.Responses.Result.Ok ? result.Value : result.Error?.Message;
        }

        [Route("journal/status/{jobId}")]
        [HttpGet]
        public async Task<ActionResult> GetStatus(string jobId)
        {
            var result = await _client.GetIndexingJobResult((Id)jobId);
            // AllowGet is needed because MVC's Json result rejects GET requests by default; the
            // value is serialized without checking the result status.
            return Json(result.Value, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public ActionResult Status(string jobId)
        {
            ViewBag.JobId = jobId;
            return View("Status");
        }
    }
}
