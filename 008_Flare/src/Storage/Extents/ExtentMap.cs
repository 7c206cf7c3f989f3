/*
 * Keeps a sorted map from extent range to storage extent, guarded by a single lock. The
 * constructor creates the extents directory if it is missing, then loads each subdirectory whose
 * name parses as a range, using the first supplied engine whose data file exists there. Writes go
 * through Partition, which groups events by extent and creates missing extents with the first
 * engine. Reads use Enumerate, which returns a snapshot in either direction. Dispose empties the
 * map under the lock and disposes the extents outside it.
 */
using Flare.Events;
using Flare.Events.Cache;
using Flare.Time;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Flare.Util.CodeLocation;

namespace Flare.Storage.Extents
{
    public class ExtentMap : IDisposable
    {
        /// <summary>
        /// Order matters: it sets the priority when existing extents are loaded, and the first
        /// engine is used for every newly created extent.
        /// </summary>
        private readonly IStorageEngine[] _storageEngines;
        private readonly string _extentsPath;
        private readonly ILogger _log = Log.ForContext<ExtentMap>();

        private readonly object _sync = new object();
        private readonly SortedDictionary<ExtentRange, StorageExtent> _extents =
            new SortedDictionary<ExtentRange, StorageExtent>();

        public ExtentMap(IStorageEngine[] storageEngines, string extentsPath)
        {
            this._storageEngines = storageEngines ?? throw new ArgumentNullException(nameof(storageEngines));
            this._extentsPath = extentsPath ?? throw new ArgumentNullException(nameof(extentsPath));
            // An empty array is rejected because GetExtent always reads element 0.
            if (this._storageEngines.Length < 1)
                throw new ArgumentException("At least one storage engine must be supplied.", nameof(storageEngines));
            if(!Directory.Exists(extentsPath))
            {
                this._log.Debug("Directory {ExtentsPath} does not exist, attempting creation", extentsPath);
                Directory.CreateDirectory(extentsPath);
            }
            foreach (var directory in ExtentStorage.FindExtentDirectories(this._extentsPath))
            {
                IStorageEngine engine = null;
                string dataFileToUse = null; //we prioritize storage engines supplied by the caller
                foreach(var storageEngine in this._storageEngines)
                {
                    var dataFilePath = Path.Combine(directory.Value, storageEngine.ExtentDataFileName);
                    if(File.Exists(dataFilePath))
                    {
                        engine = storageEngine;
                        dataFileToUse = dataFilePath;
                        break;
                    }
                }
                // Such a directory is not added. If its range is requested later, GetExtent
                // creates a new extent with the first engine at that same directory path.
                if(engine == null)
                {
                    this._log.Debug("Directory {Directory} looks like an extent but contains no data file",
                        directory.Value);
                }
                else
                {
                    this._log.Debug("Found {StorageEngine} extent {Extent} in {ExtentFile}",
                        engine.Id, directory.Key, dataFileToUse);
                    this._extents.Add(directory.Key, engine.CreateExtent(range: directory.Key, dataFile: dataFileToUse));
                }
            }
        }

        /// <summary>
        /// Gets the path in which this store manages extents
        /// </summary>
        public string ExtentsPath => this._extentsPath;

        /// <summary>
        /// Gets a list of all extents sorted in <paramref name="direction"/> order between an
        /// optional start and ending range.
        /// </summary>
        /// <param name="direction"></param>
        /// <param name="bounds"></param>
        /// <returns></returns>
        public IEnumerable<StorageExtent> Enumerate(TraversalDirection direction, DateTimeRangeBounds bounds = default)
        {
            // The start bound maps to the extent containing it, and the end bound maps through
            // InclusiveOfEnd. A missing bound falls back to e.Range itself, so that comparison
            // always passes.
            ExtentRange? from = null, to = null;
            if (bounds.Start.HasValue)
                from = ExtentRange.InclusiveOf(bounds.Start.Value);
            if (bounds.End.HasValue)
                to = ExtentRange.InclusiveOfEnd(bounds.End.Value);
            lock(this._sync)
            {
                var enumerable = this._extents
                    .Select(e => e.Value)
                    .Where(e => (from ?? e.Range) <= e.Range && (to ?? e.Range) >= e.Range);
                if (direction == TraversalDirection.Backward)
                    enumerable = enumerable.Reverse();
                // The array is built inside the lock, so callers iterate a fixed snapshot without
                // holding it and do not see extents added later.
                return enumerable.ToArray();
            }
        }

        internal StorageExtent GetExtent(SegmentRange includedSegment)
        {
            var extentRange = ExtentRange.InclusiveOf(includedSegment);
            return GetExtent(extentRange);
        }

        private StorageExtent GetExtent(ExtentRange er)
        {
            lock (this._sync)
            {
                // On a miss, a new extent is created and registered while still under the lock, so
                // two callers asking for the same range get the same instance.
                if (this._extents.TryGetValue(er, out var extent) == false)
                {
                    var defaultStorageEngine = this._storageEngines[0];
                    var dataFilePath = Path.Combine(ExtentStorage.ExtentDirectoryPath(this._extentsPath, er),
                        defaultStorageEngine.ExtentDataFileName);
                    this._log.Debug("Initializing empty extent {ExtentRange} with storage engine {StorageEngineId} at {DataFile}",
                        er, defaultStorageEngine.Id, dataFilePath);
                    extent = defaultStorageEngine.CreateExtent(er, dataFilePath);
                    this._extents.Add(er, extent);
                }
                return extent;
            }
        }

        /// <summary>
        /// Partition the specified events by destination extent.
        /// </summary>
        /// <param name="evts"></param>
        /// <returns></returns>
        internal IEnumerable<ExtentGrouping<StructuredEvent>> Partition(StructuredEvent[] evts)
        {
            // The loop checks whether every event falls in one extent range. For timestamps in
            // ranges A, A, B, the check fails at the third event and GroupBy returns group A with
            // two events and group B with one. If all events are in A, a single grouping wraps the
            // original array without copying it.
            var lastDay = ExtentRange.Empty;
            for (int i = 0; i < evts.Length; i++)
            {
                var day = ExtentRange.InclusiveOf(evts[i].UtcTimestamp);
                if (lastDay != day)
                {
                    // The GroupBy result is deferred, so GetExtent runs, and creates extents, only
                    // when the caller enumerates it.
                    if (lastDay != ExtentRange.Empty)
                        return evts.GroupBy(e => ExtentRange.InclusiveOf(e.UtcTimestamp))
                                   .Select(g => new ExtentGrouping<StructuredEvent>(GetExtent(g.Key), g.ToArray()));
                    lastDay = day;
                }
            }
            
            // Without this check, an empty array would reach GetExtent with ExtentRange.Empty.
            if (evts.Length == 0)
                return Enumerable.Empty<ExtentGrouping<StructuredEvent>>();
            return new[] { new ExtentGrouping<StructuredEvent>(GetExtent(lastDay), evts) };
        }

        public void Dispose()
        {
            StorageExtent[] extents;
            lock(this._sync)
            {
                extents = this._extents.Values.ToArray();
                this._extents.Clear();
            }
            foreach (var extent in extents)
                extent.Dispose();
        }

        //expensive operation
        public void GetMetrics(EventStoreMetrics metrics)
        {
            lock(this._sync)
            {
                // These are the first and last ranges whose extent has storage. Each metric is
                // written only when the key found differs from ExtentRange.Empty.
                var oldest = this._extents.FirstOrDefault(e => e.Value.HasStorage);
                var newest = this._extents.LastOrDefault(e => e.Value.HasStorage);
                if (oldest.Key != ExtentRange.Empty)
                    metrics.FirstExtentRangeStartUtc = oldest.Key.StartUtc;
                if (newest.Key != ExtentRange.Empty)
                    metrics.LastExtentRangeEndUtc = newest.Key.EndUtc;
            }
        }

    }
}
