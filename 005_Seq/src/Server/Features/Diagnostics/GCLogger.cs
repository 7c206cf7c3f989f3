using Serilog;

namespace Seq.Server.Features.Diagnostics;

// Assuming concurrent GC is enabled, generation 2 collections should be rare.
// This service monitors for them and logs when one occurs. Especially useful when
// diagnosing servers that may have insufficient RAM for GC to occur or are heavily
// contending with other processes.
class GCLogger
{
    readonly ILogger _log = Log.ForContext<GCLogger>();
    readonly object _sync = new();
    int _lastGen2;

    public GCLogger()
    {
        // The constructor logs the whole count since process start, so the first entry is a
        // baseline rather than a delta.
        _lastGen2 = GC.CollectionCount(2);
        ReportDifference(_lastGen2);
    }

    public void CheckNow()
    {
        int collections;

        // Reading and storing the count under one lock keeps overlapping checks from counting the
        // same collections twice.
        lock (_sync)
        {
            var newGen2 = GC.CollectionCount(2);
            collections = newGen2 - _lastGen2;
            _lastGen2 = newGen2;
        }

        // Quiet intervals write nothing.
        if (collections != 0)
            ReportDifference(collections);
    }

    void ReportDifference(int diff)
    {
        _log.Information("{CollectionCount} more generation 2 garbage collection(s) occurred", diff);
    }
}
