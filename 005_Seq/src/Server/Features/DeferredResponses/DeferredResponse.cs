/*
 * Pairs an identifier with a callback that later builds an MVC action result from a component
 * context and a cancellation token; both values are required.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;

namespace Seq.Server.Features.DeferredResponses;

class DeferredResponse
{
    public DeferredResponse(string id, Func<IComponentContext, CancellationToken, IActionResult> response)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Response = response ?? throw new ArgumentNullException("response");
    }

    public string Id { get; }

    public Func<IComponentContext, CancellationToken, IActionResult> Response { get; }
}
