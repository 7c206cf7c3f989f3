/*
 * Caches long values by name and recomputes one through the caller's getter once it is older than
 * the configured number of seconds.
 */
using Seq.Engine.Time;

namespace Seq.Engine.Queries;

public class ValueCache
{
    private IClock clock;
    private int expirySeconds;
    private readonly Dictionary<string, (DateTime expiry, long storageNumber)> _cache;
    private readonly Lock _sync;

    public ValueCache(IClock clock, int expirySeconds)
    {
        this.clock = clock;
        this.expirySeconds = expirySeconds;
        _cache = new();
        _sync = new Lock();
    }
    
    // get the cached value if there is one, otherwise determine the value with the getter function.
    public long Get(string name, Func<long> getter)
    {
        // The lock covers the getter call, so concurrent callers for any name wait while a value
        // is computed.
        using var _ = _sync.EnterScope();
        if (!_cache.TryGetValue(name, out var value))
        {
            // If the getter throws, nothing is added and the exception propagates; the later
            // refresh path likewise leaves the old entry in place.
            value = (clock.UtcNow, getter());
            _cache.Add(name, value);
        }
        else if (value.expiry + TimeSpan.FromSeconds(expirySeconds) < clock.UtcNow)
        {
            // The expiry field holds the time the value was stored. With 30 seconds, a value
            // stored at t is reused through t+30s and recomputed on the first call after that.
            value = (clock.UtcNow, getter());
            _cache[name] = value;
        }

        return value.storageNumber;
    }
}
