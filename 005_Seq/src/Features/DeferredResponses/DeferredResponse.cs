/*
 * Immutable entry for one queued deferred response: its id, the callback that builds the action
 * result, and the monotonic instant it was queued, which is used for expiry.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Seq.Engine.Time;

namespace Seq.Features.DeferredResponses;

class DeferredResponse
{
    public DeferredResponse(string id, Func<IComponentContext, CancellationToken, IActionResult> response, Instant added)
    {
        Id = id;
        Response = response;
        Added = added;
    }

    public string Id { get; }
    public Func<IComponentContext, CancellationToken, IActionResult> Response { get; }
    public Instant Added { get; }
}
