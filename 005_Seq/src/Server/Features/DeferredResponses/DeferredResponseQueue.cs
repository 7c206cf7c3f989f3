/*
 * Keeps up to 100 deferred response callbacks in arrival order, each under a random "deferred-"
 * identifier that Add returns to the caller. TryGet finds a callback by that identifier without
 * removing it, so it can be fetched repeatedly until evicted. One lock guards the queue for both
 * operations.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Seq.Util.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Seq.Server.Features.DeferredResponses;

class DeferredResponseQueue
{
    const int MaxDeferredResponses = 100;
    readonly object _sync = new();
    readonly Queue<DeferredResponse> _deferred = new();

    public string Add(Func<IComponentContext, CancellationToken, IActionResult> response)
    {
        if (response == null)
            throw new ArgumentNullException(nameof(response));

        var id = "deferred-" + Nonce.Generate(20);

        lock (_sync)
        {
            _deferred.Enqueue(new DeferredResponse(id, response));
            // Eviction drops the oldest entries, so adding the 101st response discards the first
            // one.
            while (_deferred.Count > MaxDeferredResponses)
                _deferred.Dequeue();
        }

        return id;
    }

    public bool TryGet(string id, out Func<IComponentContext, CancellationToken, IActionResult> response)
    {
        if (id == null)
            throw new ArgumentNullException(nameof(id));

        lock (_sync)
        {
            // A linear scan by identifier. An evicted or unknown identifier simply gives false.
            var deferred = _deferred.FirstOrDefault(d => d.Id == id);
            if (deferred == null)
            {
                response = null;
                return false;
            }

            response = deferred.Response;
            return true;
        }
    }
}
