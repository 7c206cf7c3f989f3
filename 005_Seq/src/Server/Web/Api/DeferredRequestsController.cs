/*
 * Runs queries that the data endpoint stored in the deferred queue. It looks up the stored
 * function by id (unknown ids give 404), then runs it on the worker pool with a token linked to
 * both request abort and pool cancellation. It returns the function's action result and marks
 * every response as not cacheable.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Shared;
using Seq.Data.Security;
using Seq.Engine.Workers;
using Seq.Server.Features.DeferredResponses;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api;

[Route("api/deferred")]
[SeqApiController(NoResourceGroup = true)]
sealed class DeferredRequestsController : SeqAspNetCoreController
{
    readonly Lazy<IComponentContext> _container;
    readonly Lazy<DeferredResponseQueue> _deferred;
    readonly Lazy<WorkerPool> _workerPool;

    public DeferredRequestsController(
        Lazy<IComponentContext> container,
        Lazy<DeferredResponseQueue> deferred,
        Lazy<WorkerPool> workerPool)
    {
        _container = container;
        _deferred = deferred;
        _workerPool = workerPool;
    }

    public override void OnActionExecuted(Microsoft.AspNetCore.Mvc.Filters.ActionExecutedContext context)
    {
        base.OnActionExecuted(context);
        // Disables caching, so each fetch of a deferred id reaches the server instead of reusing
        // an earlier response.
        SetNoCache(context.HttpContext);
    }

    [HttpGet]
    [Route("{deferredId}")]
    [Demand(Permission.Read)]
    public async Task<IActionResult> GetDeferred(string deferredId, CancellationToken ct)
    {
        if (!_deferred.Value.TryGet(deferredId, out var deferred))
            return NotFound();

        IActionResult? result = null;

        await _workerPool.Value.Run("Compute deferred result", cancel =>
        {
            using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, cancel);
            // The token stops the query if the client disconnects or the pool cancels.
            result = deferred(_container.Value, combinedCts.Token);
        });

        // The result stays null when the worker delegate never assigned it; this is reported as
        // 400.
        if (result == null)
            throw new BadRequestException("Computation timed out or was interrupted.", HttpStatusCode.BadRequest);

        return result;
    }
}
