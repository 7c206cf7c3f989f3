using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Flare.Events;
using Flare.Storage.Extents;
using Flare.Time;

namespace Flare.Storage
{
    /// <summary>
    /// Base class for one extent: the event data for one ExtentRange, owned by the storage engine
    /// that created it.
    /// </summary>
    public abstract class StorageExtent : IDisposable
    {
        /// <summary>
        /// The engine that this extent is managed by
        /// </summary>
        public abstract IStorageEngine StorageEngine { get; }
        /// <summary>
        /// The range of UTC datetimes for which this extent holds event data
        /// </summary>
        public abstract ExtentRange Range { get; }
        /// <summary>
        /// True if there is some storage in use to hold event data, otherwise false
        /// </summary>
        public abstract bool HasStorage { get; }

        /// <summary>
        /// Gets the target path of the extent. If the extent is symbolic, this is the file or directory
        /// that the symbolic link points to. Otherwise this is the host path of the extent in the file system.
        /// </summary>
        public abstract string TargetPath { get; }

        /// <summary>
        /// Adds the specified events to the extent, potentially immediately flushing data to disk depending
        /// on the extent's flushing/rotation configuration
        /// </summary>
        /// <param name="events"></param>
        /// <param name="lazyFlush"></param>
        public abstract void Add(StructuredEvent[] events, bool lazyFlush);

        public abstract IEnumerable<StructuredEvent> Get(EventStoreRange range, RetrievalStatistics stats,
            CancellationToken cancel, Flare.Events.MemoryEncoding.SharedAssets shared);

        /// <summary>
        /// Returns a sequence rather than a count, so callers that want the whole range processed
        /// must enumerate it fully.
        /// </summary>
        public abstract IEnumerable<StructuredEvent> LazyDelete(EventStoreRange range, CancellationToken cancel);

        /// <summary>
        /// Count() forces the whole LazyDelete sequence to run, and its result is discarded. If the
        /// sequence is not enumerated, nothing in the bounds is processed.
        /// </summary>
        public virtual void Truncate(DateTimeRangeBounds bounds, CancellationToken cancel)
        {
            var range = new EventStoreRange { Bounds = bounds };
            LazyDelete(range, cancel).Count();
        }

        /// <summary>
        /// The default drain sets the optional result to the range end and true before any deletion
        /// runs. Passing null skips that report.
        /// </summary>
        public virtual IEnumerable<StructuredEvent> LazyDrain(EventStoreRange range, 
            StrongBox<DrainResult> result, CancellationToken cancel)
        {
            if (result != null)
                result.Value = new DrainResult(range.Bounds.End, true);
            return LazyDelete(range, cancel);
        }
        

        public abstract void Dispose();
    }
}
