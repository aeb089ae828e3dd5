/*
 * Exposes two GET endpoints over IClient that are never cached. One returns the journal data for a
 * journal id as a string; the other renders the Status view for an indexing job. Because caching
 * and storing are disabled, every poll reaches the client.
 */
using EPiServer.Shell.Modules;

using Microsoft.AspNetCore.Mvc;

using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Controllers;

internal sealed class JournalController : Controller
{
    private readonly IClient _client;
    private readonly ProtectedModuleOptions _protectedModuleOptions;

    public JournalController(IClient client, ProtectedModuleOptions protectedModuleOptions)
    {
        _client = client;
        _protectedModuleOptions = protectedModuleOptions;
    }

    [HttpGet]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    [ActionName("Stream")]
    public async Task<string?> GetJournalEvents(string journalId, CancellationToken cancellationToken)
    {
        Query.Base.Api.Responses.ValueResponse<string> journalData = await _client.GetJournalDataAsync(journalId, cancellationToken);
        // An Ok result returns the value; any other result returns the error message, or null when
        // the response carries no error.
        return (journalData.Result == Query.Base.Api.Responses.Result.Ok) ? journalData.Value : journalData.Error?.Message;
    }

    [HttpGet]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public async Task<ActionResult> Status(string jobId, CancellationToken cancellationToken)
    {
        Query.Base.Api.Responses.ValueResponse<Query.Base.Api.Models.IndexingJobResultModel> indexingJobResult = await _client.GetIndexingJobResult(jobId, cancellationToken);
        // The job result is handed to the view even when its value is null, together with the job
        // id and the module root path from the protected module options.
        ViewBag.JobResult = indexingJobResult.Value;
        ViewBag.JobId = jobId;
        ViewBag.RootPath = _protectedModuleOptions.GetRootPath();
        return View("Status");
    }
}
