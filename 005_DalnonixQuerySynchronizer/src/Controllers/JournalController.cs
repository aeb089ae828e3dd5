/*
 * Exposes data from the injected client: one action returns a journal stream's text, and another
 * renders a status view for an indexing job.
 */
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Query.Base;
using System.Threading.Tasks;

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
        public async Task<string> GetJournalEvents(string journalId)
        {
            var result = await _client.GetJournalDataAsync(journalId);

            // On success the response value is returned; otherwise the error's message is
            // returned, or null when the response carries no error object.
            return result.Result == Base.Api.Responses.Result.Success ? result.Value : result.Error?.Message;
        }

        /// <summary>
        /// Action for checking indexing status with job id
        /// </summary>
        /// <param name="jobId">Job id to check status</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ActionResult> Status(string jobId)
        {
            var jobResultResponse = await _client.GetIndexingJobResult(jobId);

            // The response's Result is not checked here, so the view gets Value as it is, whether
            // the lookup succeeded or not.
            ViewBag.JobResult = jobResultResponse.Value;

            return View("Status");
        }
    }
}
