/*
 * An extent that holds no events. Add discards its input, Get and LazyDelete yield nothing, and
 * Dispose does nothing.
 */
using Flare.Events;
using Flare.Events.MemoryEncoding;
using Flare.Storage.Extents;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Flare.Storage.Empty
{
    public class EmptyStorageExtent : StorageExtent
    {
        public EmptyStorageExtent(IStorageEngine storageEngine, ExtentRange range)
        {
            StorageEngine = storageEngine;
            Range = range;
        }

        public override void Dispose()
        {
        }

        public override ExtentRange Range { get; }
        public override IStorageEngine StorageEngine { get; }
        /// <summary>
        /// This is never assigned, so it is always false, and ExtentMap.GetMetrics passes over
        /// these extents.
        /// </summary>
        public override bool HasStorage { get; }

        /// <summary>
        /// Any read of this property throws NotSupportedException.
        /// </summary>
        public override string TargetPath => throw new NotSupportedException();

        public override void Add(StructuredEvent[] events, bool lazyFlush)
        {
        }

        public override IEnumerable<StructuredEvent> Get(EventStoreRange range, RetrievalStatistics stats, 
            CancellationToken cancel, SharedAssets shared)
        {
            // Because this is an iterator, stats is updated only when the result is enumerated,
            // not when Get is called.
            if (stats != null)
                stats.EndCondition = EndCondition.EndRange;
            yield break;
        }

        public override IEnumerable<StructuredEvent> LazyDelete(EventStoreRange range, CancellationToken cancel)
        {
            yield break;
        }
    }
}
