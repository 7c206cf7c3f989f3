/*
 * Forces a full garbage collection that compacts the large object heap, unless the cache
 * configuration sets compaction to Never. The collection is timed and logged.
 */
using System;
using System.Runtime;
using System.Threading;
using Seq.Server.Config;
using Seq.Server.Tasks;

namespace Seq.Server.Features.CacheManagement;

[ServerTask("Compact Large Object Heap", 19 * 60 * 60 * 1000, false)]
class LargeObjectHeapCompactionTask : IServerTask
{
    readonly SeqCacheConfig _config;

    public LargeObjectHeapCompactionTask(SeqCacheConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public void Execute(CancellationToken cancel)
    {
        if (_config.LargeObjectHeapCompaction == LargeObjectHeapCompactionMode.Never)
            return;

        using (SerilogTimings.Operation.Time("Compact large object heap"))
        {
            // CompactOnce applies only to the next blocking collection, after which the runtime
            // resets it.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }
    }
}
