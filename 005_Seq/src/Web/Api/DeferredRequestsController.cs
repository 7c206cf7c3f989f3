/*
 * Serves the results of queries queued by the data endpoint. It looks up the stored computation by
 * id and runs it on the worker pool with a token linked to request cancellation. An unknown id
 * gives 404, and a computation that yields no result gives 400; every response is marked no-cache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Seq.Data.Security;
using Seq.Engine.Workers;
using Seq.Features.DeferredResponses;
using Seq.Web.Api.Shared;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/deferred"), SeqApiController(NoResourceGroup = true)]
sealed class DeferredRequestsController : SeqAspNetCoreController
{
    readonly Lazy<IComponentContext> _container;
    readonly Lazy<DeferredResponseQueue> _deferred;
    readonly Lazy<WorkerPool> _workerPool;

    public DeferredRequestsController(Lazy<IComponentContext> container, Lazy<DeferredResponseQueue> deferred, Lazy<WorkerPool> workerPool)
    {
        _container = container;
        _deferred = deferred;
        _workerPool = workerPool;
    }

    /// <summary>
    /// Applied after every action so that clients and proxies do not cache deferred results.
    /// </summary>
    public override void OnActionExecuted(Microsoft.AspNetCore.Mvc.Filters.ActionExecutedContext context)
    {
        base.OnActionExecuted(context);
        SetNoCache(context.HttpContext);
    }

    /// <summary>
    /// POST form for browser downloads; it behaves exactly like the GET.
    /// </summary>
    [HttpPost, Route("{deferredId}"), Demand(Permission.Read), WeakenCsrfContentTypeRestriction, BrowserDownloadOnly]
    public async Task<IActionResult> PostDeferred(string deferredId, CancellationToken ct)
    {
        return await GetDeferred(deferredId, ct);
    }

    [HttpGet, Route("{deferredId}"), Demand(Permission.Read)]
    public async Task<IActionResult> GetDeferred(string deferredId, CancellationToken ct)
    {
        if (!_deferred.Value.TryGet(deferredId, out var deferred))
        {
            return NotFound();
        }

        // Set inside the worker callback; it stays null if the callback doesn't complete.
        IActionResult? result = null;

        await _workerPool.Value.Run(
            "Compute deferred result",
            cancel =>
            {
                // Either the client disconnecting or the worker pool cancelling will stop the
                // computation.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, cancel);
                result = deferred(_container.Value, cts.Token);
            },
            null, false, true, true,
            CurrentPrincipal.Id);

        // A null result, for example from an interrupted worker, becomes a 400.
        return result ??
               throw new BadRequestException("Computation timed out or was interrupted.", System.Net.HttpStatusCode.BadRequest);
    }
}
