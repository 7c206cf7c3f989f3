using System.Threading;

namespace Flare.Util.Threading;

/// <summary>
/// Checks a cancellation token only every so many calls, so tight loops over events pay for the
/// check rarely. A class, so that copies share one count.
/// </summary>
public sealed class PeriodicCancellationToken
{
    const int StoragePeriod = 1000, MemoryPeriod = 10000;

    readonly CancellationToken _cancel;
    readonly int _period;
    uint _calls;

    PeriodicCancellationToken(CancellationToken cancel, int period)
    {
        _cancel = cancel;
        _period = period;
    }

    public static PeriodicCancellationToken ForStorageOperation(CancellationToken cancel) => new(cancel, StoragePeriod);

    public static PeriodicCancellationToken ForMemoryOperation(CancellationToken cancel) => new(cancel, MemoryPeriod);

    /// <summary>
    /// Checks on the first call and then once every period.
    /// </summary>
    public void ThrowIfCancellationRequested()
    {
        _calls = unchecked(_calls + 1);
        if (_calls % _period == 1)
            _cancel.ThrowIfCancellationRequested();
    }

    public void ForceThrowIfCancellationRequested() => _cancel.ThrowIfCancellationRequested();
}
