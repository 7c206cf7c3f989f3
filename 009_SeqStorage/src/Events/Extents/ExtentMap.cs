/*
 * Keeps the sorted map of extents under one folder, keyed by date range, and hands out the Extent
 * for any time. On construction it creates the folder if needed and registers every extent
 * directory found there. GetExtent creates further Extent objects on demand, which only builds a
 * file path and does not touch disk. Enumerate and Partition map timestamps onto extent ranges for
 * reads and writes. All access to the dictionary goes through one lock, and Dispose empties the
 * map before disposing each extent outside that lock.
 */
namespace Seq.Storage.Events.Extents
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using global::Serilog;
    using Seq.Storage.Structured;
    using Seq.Util;

    public class ExtentMap : IDisposable
    {
        readonly string _extentsPath;
        readonly ILogger _log = Log.ForContext<ExtentMap>();
        readonly object _sync = new object();
        /// <summary>
        /// Ordered by ExtentRange's comparison, which gives Enumerate its forward order.
        /// </summary>
        readonly SortedDictionary<ExtentRange, Extent> _extents = new SortedDictionary<ExtentRange, Extent>();

        public ExtentMap(string extentsPath)
        {
            if (extentsPath == null) throw new ArgumentNullException(nameof(extentsPath));
            if (!Directory.Exists(extentsPath))
            {
                _log.Debug("Directory {ExtentsPath} does not exist, attempting creation", extentsPath);
                Directory.CreateDirectory(extentsPath);
            }
            _extentsPath = extentsPath;

            // scan for existing extents
            foreach (var extentFile in ExtentStorage.FindExtents(_extentsPath))
            {
                _extents.Add(extentFile.Key, new Extent(extentFile.Key, extentFile.Value));
            }
        }


        public string ExtentsPath { get { return _extentsPath; } }

        public IEnumerable<Extent> Enumerate(TraversalDirection direction, DateTime? fromUtc = null, DateTime? toUtc = null)
        {
            // Each bound is widened to the whole extent containing it, so an extent that only
            // partly overlaps the time window is still included.
            ExtentRange? from = default(ExtentRange?), to = default(ExtentRange?);
            if (fromUtc != null)
            {
                from = ExtentRange.InclusiveOf(fromUtc.Value);
            }

            if (toUtc != null)
            {
                to = ExtentRange.InclusiveOfEnd(toUtc.Value);
            }

            lock (_sync)
            {
                // A null bound filters nothing; otherwise ExtentRange's comparison operators keep
                // extents not before from and not after to.
                var filtered = from e in _extents.Values where @from == null || @from <= e.Range select e into e where to == null || to >= e.Range select e;
                if (direction == TraversalDirection.Backward)
                {
                    // Backward traversal is the same filtered sequence reversed.
                    filtered = filtered.Reverse();
                }
                //NB: avoid lazy LINQ madness!
                return filtered.ToArray();
            }
        }

        public Extent GetExtent(SegmentRange includedSegment)
        {
            // The segment is mapped to the extent range that contains it, so every segment of one
            // extent resolves to the same Extent.
            var range = ExtentRange.InclusiveOf(includedSegment);
            return GetExtent(range);
        }

        Extent GetExtent(ExtentRange er)
        {
            lock (_sync)
            {
                Extent extent;
                // An existing entry is reused; otherwise a new Extent is registered, so later
                // calls for the same range get the same instance.
                if (_extents.TryGetValue(er, out extent))
                {
                    return extent;
                }

                extent = new Extent(er, ExtentStorage.DataFilePath(_extentsPath, er));
                _extents.Add(er, extent);
                return extent;
            }
        }

        public IEnumerable<ExtentGrouping<StructuredEvent>> Partition(StructuredEvent[] evts)
        {
            var lastRange = ExtentRange.Empty;
            // The scan takes a fast path when every event falls in one extent. As soon as a second
            // range appears, it falls back to grouping all events. Example: ranges A, A, B give a
            // mismatch at i = 2 while lastRange is A, so GroupBy returns A with 2 events and B
            // with 1.
            for (var i = 0; i < evts.Length; i++)
            {
                var range = ExtentRange.InclusiveOf(evts[i].UtcTimestamp);
                if (lastRange != range)
                {
                    if (lastRange != ExtentRange.Empty)
                    {
                        // The result is lazy, so GetExtent runs for each group only when the
                        // caller enumerates it; groups come in the order their ranges first
                        // appear.
                        return evts.GroupBy(e => ExtentRange.InclusiveOf(e.UtcTimestamp)).Select(g => 
                            new ExtentGrouping<StructuredEvent>(GetExtent(g.Key), g.ToArray()));
                    }
                    lastRange = range;
                }
            }
            // An empty array yields no groups, so GetExtent is never called with the empty range.
            if (evts.Length == 0)
                return Enumerable.Empty<ExtentGrouping<StructuredEvent>>();
            // On the single-range path the caller's array is passed through without copying.
            return new[] { new ExtentGrouping<StructuredEvent>(GetExtent(lastRange), evts) };
        }

        public IEnumerable<ExtentGrouping<StorageEvent>> Partition(StorageEvent[] evts)
        {
            // Same partitioning as the StructuredEvent overload, for StorageEvent arrays.
            var lastRange = ExtentRange.Empty;
            for (var i = 0; i < evts.Length; i++)
            {
                var range = ExtentRange.InclusiveOf(evts[i].UtcTimestamp);
                if (lastRange != range)
                {
                    if (lastRange != ExtentRange.Empty)
                    {
                        return evts.GroupBy(e => ExtentRange.InclusiveOf(e.UtcTimestamp)).Select(g =>
                            new ExtentGrouping<StorageEvent>(GetExtent(g.Key), g.ToArray()));
                    }
                    lastRange = range;
                }
            }
            if (evts.Length == 0)
                return Enumerable.Empty<ExtentGrouping<StorageEvent>>();
            return new [] { new ExtentGrouping<StorageEvent>(GetExtent(lastRange), evts) };
        }

        public void Dispose()
        {
            IDisposable[] allExtents;
            lock (_sync)
            {
                // The map is copied and cleared under the lock, while the extents are disposed
                // outside it.
                allExtents = _extents.Values.ToArray();
                _extents.Clear();
            }

            foreach (var extent in allExtents)
            {
                extent.Dispose();
            }
        }
    }
}
