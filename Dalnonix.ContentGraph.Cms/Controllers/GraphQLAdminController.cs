/*
 * Serves the GraphQL admin view and lets users who pass the cmsadmin policy reset the account
 * through SmoothRebuildService. The service's flag and message become the HTTP response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Dalnonix.ContentGraph.Cms.NetCore.Services;

namespace Dalnonix.ContentGraph.Cms.Controllers;

[Authorize(Policy = "episerver:cmsadmin")]
internal sealed class GraphQLAdminController : Controller
{
    private readonly SmoothRebuildService _smoothRebuildService;

    public GraphQLAdminController(SmoothRebuildService smoothRebuildService)
    {
        _smoothRebuildService = smoothRebuildService;
    }

    [HttpGet]
    public ActionResult Index()
    {
        return View("Index");
    }

    [HttpDelete]
    public async Task<ActionResult> ResetAccount(CancellationToken cancellationToken)
    {
        var (flag, text) = await _smoothRebuildService.ResetAccountAsync(cancellationToken);

        // A false flag becomes 409 Conflict with the service text as the body; success returns
        // that text as plain content.
        if (!flag)
        {
            return StatusCode(StatusCodes.Status409Conflict, text);
        }

        return Content(text);
    }
}
