/*
 * Sleeps in slices of at most 100 ms so that cancellation is noticed between slices.
 */
namespace Seq.Engine.Util.Threading;

public static class ThreadEx
{
    public static bool Hibernate (TimeSpan timeout, CancellationToken cancel)
    {
        if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));

        TimeSpan remaining = timeout;
        while (remaining > TimeSpan.Zero)
        {
            // Returns false on cancellation and true once the whole timeout has passed. A 250 ms
            // timeout sleeps 100, 100, then 50. A zero timeout returns true without checking the
            // token.
            if (cancel.IsCancellationRequested) return false;

            TimeSpan sleep = TimeSpan.FromTicks(Math.Min(remaining.Ticks, Iota.Ticks));
            Thread.Sleep (sleep);
            remaining -= sleep;
        }
        return true;
    }

    static readonly TimeSpan Iota = TimeSpan.FromMilliseconds (100);
}
