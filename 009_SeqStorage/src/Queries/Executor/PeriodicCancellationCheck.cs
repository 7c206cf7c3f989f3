/*
 * Throws on cancellation at most once every _period calls, so tight loops can poll cheaply. Being
 * a mutable struct, every copy keeps its own counter, so it has to be held in a variable and
 * called there.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Seq.Storage.Queries.Executor
{
    struct PeriodicCancellationCheck
    {
        readonly CancellationToken _cancel;
        readonly int _period;

        uint _current;

        public PeriodicCancellationCheck(CancellationToken cancel, int period)
        {
            _current = 0;
            _cancel = cancel;
            _period = period;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void CheckNow()
        {
            // (we actually want the overflow semantics)
            _current = unchecked(_current + 1);
            // The check runs on the first call and then every _period calls after it: with period
            // 1000, on calls 1, 1001, 2001 and so on.
            if (_current % _period == 1)
                _cancel.ThrowIfCancellationRequested();
        }
    }
}
