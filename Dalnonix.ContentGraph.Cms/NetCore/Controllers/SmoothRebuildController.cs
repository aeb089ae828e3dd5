/*
 * Admin endpoints of a smooth rebuild: read the current state, and start, stop, commit, abandon
 * or revert the rebuild through SmoothRebuildService. Each answers the resulting state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Services;

namespace Dalnonix.ContentGraph.Cms.NetCore.Controllers;

/// <summary>
/// The "episerver:cmsadmin" authorization policy guards every action below, including the read-only
/// State, so a caller who fails it reaches none of them.
/// </summary>
[Authorize(Policy = "episerver:cmsadmin")]
internal sealed class SmoothRebuildController : Controller
{
    private readonly SmoothRebuildService _smoothRebuildService;

    /// <summary>
    /// The service is the only field, so every answer comes from the service call made in that
    /// request and not from state held by the controller.
    /// </summary>
    public SmoothRebuildController(SmoothRebuildService smoothRebuildService)
    {
        _smoothRebuildService = smoothRebuildService;
    }

    /// <summary>
    /// This is the only action served for GET. Each action below accepts only POST, and every
    /// action wraps the state its service call returns with FromState before answering it as JSON.
    /// </summary>
    [HttpGet]
    public ActionResult State() => Json(SmoothRebuildStateResponse.FromState(_smoothRebuildService.GetCurrentState()));

    [HttpPost]
    public ActionResult Start() => Json(SmoothRebuildStateResponse.FromState(_smoothRebuildService.Start()));

    [HttpPost]
    public ActionResult Stop() => Json(SmoothRebuildStateResponse.FromState(_smoothRebuildService.Stop()));

    [HttpPost]
    public ActionResult Commit() => Json(SmoothRebuildStateResponse.FromState(_smoothRebuildService.Commit()));

    [HttpPost]
    public ActionResult Abandon() => Json(SmoothRebuildStateResponse.FromState(_smoothRebuildService.Abandon()));

    [HttpPost]
    public ActionResult Revert() => Json(SmoothRebuildStateResponse.FromState(_smoothRebuildService.Revert()));
}
