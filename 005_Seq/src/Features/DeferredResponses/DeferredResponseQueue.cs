/*
 * Holds short-lived callbacks that build an action result later, keyed by a random id returned to
 * the caller. Add and TryGet share one lock. Entries expire 30 seconds after being added, and at
 * most 100 are kept, with the oldest dropped first. TryGet does not remove an entry, so an id
 * stays usable until it expires or is pushed out.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Seq.Engine.Time;
using Seq.Util.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Features.DeferredResponses;

class DeferredResponseQueue
{
    static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);

    readonly Lock _sync;
    readonly Queue<DeferredResponse> _deferred;
    readonly IClock _clock;

    const int MaxDeferredResponses = 100;

    public DeferredResponseQueue(IClock clock)
    {
        _sync = new Lock();
        _deferred = new Queue<DeferredResponse>();
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public string Add(Func<IComponentContext, CancellationToken, IActionResult> response)
    {
        if (response == null)
            throw new ArgumentNullException(nameof(response));

        var id = "deferred-" + Nonce.Generate(20);
        using (_sync.EnterScope())
        {
            // Entries are enqueued in the order of a monotonic clock read under the lock, so the
            // queue is sorted by age and pruning can stop at the first live entry.
            var now = _clock.MonotonicNow;

            // Delete stale previous responses...
            while (_deferred.TryPeek(out var old) && IsExpired(old, now))
                _deferred.Dequeue();

            // Add new response...
            _deferred.Enqueue(new DeferredResponse(id, response, now));

            // Enforce global max item count...
            while (_deferred.Count > MaxDeferredResponses)
                _deferred.Dequeue();
        }

        return id;
    }

    public bool TryGet(string id, [NotNullWhen(true)] out Func<IComponentContext, CancellationToken, IActionResult>? response)
    {
        using (_sync.EnterScope())
        {
            var it = _deferred.FirstOrDefault(d => d.Id == id);

            if (it == null || IsExpired(it, _clock.MonotonicNow))
            {
                response = null;
                return false;
            }

            response = it.Response;
            return true;
        }
    }

    /// <summary>
    /// An entry exactly 30 seconds old already counts as expired.
    /// </summary>
    static bool IsExpired(DeferredResponse deferred, Instant now) => now.Subtract(deferred.Added) >= MaxAge;
}
