/*
 * Indexes the extent directories found under one root by their date range and opens each one with
 * the first storage engine whose data file or folder is present. Directories that hold no data
 * file are logged and skipped. Enumerate returns range-ordered snapshots, optionally reversed and
 * narrowed to time bounds. GetExtent returns the open extent for a range, or creates one on first
 * use. Every dictionary access goes through _sync, and Dispose closes all extents that are still
 * held.
 */
using Seq.Migration.Engines;
using Flare.Events;
using Flare.Time;
using Serilog;

namespace Seq.Migration.Layout;

public class ExtentMap : IDisposable
{
    readonly IStorageEngine[] _storageEngines;
    readonly string _extentsPath;
    readonly ILogger _log = Log.ForContext<ExtentMap>();
    readonly object _sync = new object();
    readonly SortedDictionary<ExtentRange, StorageExtent> _extents = new SortedDictionary<ExtentRange, StorageExtent>();

    public ExtentMap(IStorageEngine[] storageEngines, string extentsPath)
    {
        _storageEngines = storageEngines ?? throw new ArgumentNullException(nameof(storageEngines));
        _extentsPath = extentsPath ?? throw new ArgumentNullException(nameof(extentsPath));
        // _storageEngines[0] later serves as the default engine in GetExtent.
        if (_storageEngines.Length < 1)
            throw new ArgumentException("At least one storage engine must be supplied.", nameof(storageEngines));
        
        if (!Directory.Exists(extentsPath))
        {
            _log.Information("Directory {ExtentsPath} does not exist, attempting creation", extentsPath);
            Directory.CreateDirectory(extentsPath);
        }
        
        foreach (var extent in ExtentStorage.FindExtentDirectories(_extentsPath))
        {
            IStorageEngine? storageEngine = null;
            string? dataFilePath = null;
            // Engine order decides the winner when a directory holds data for more than one
            // engine.
            foreach (var e in _storageEngines)
            {
                var candidateDataFilePath = Path.Combine(extent.Value, e.ExtentDataFileName);
                // The native store (the flarec stand-in) keeps a FLARE extent's data in a folder of
                // that name rather than in a file.
                if (!File.Exists(candidateDataFilePath) && !Directory.Exists(candidateDataFilePath))
                    continue;

                storageEngine = e;
                dataFilePath = candidateDataFilePath;
                break;
            }

            if (storageEngine == null)
            {
                _log.Information("Directory {Directory} looks like an extent but contains no data file", extent.Value);
                // Directory is not committed
                continue;
            }
            
            _log.Information(
                "Found {StorageEngine} extent {Extent} in {ExtentFile}",
                storageEngine.GetType().Name,
                extent.Key,
                dataFilePath);

            // SortedDictionary.Add throws if a second directory parses to a range that is already
            // present.
            _extents.Add(extent.Key, storageEngine.CreateExtent(extent.Key, dataFilePath));
        }
    }

    public IEnumerable<StorageExtent> Enumerate(TraversalDirection direction, DateTimeRangeBounds bounds = default)
    {
        ExtentRange? from = null;
        ExtentRange? to = null;

        // A null bound leaves that side of the filter open.
        if (bounds.Start != null)
            from = ExtentRange.InclusiveOf(bounds.Start.Value);

        if (bounds.End != null)
            to = ExtentRange.InclusiveOfEnd(bounds.End.Value);
        
        lock (_sync)
        {
            var extents =
                from pair in _extents
                select pair.Value
                into e
                where @from == null || @from <= e.Range
                where to == null || to >= e.Range
                select e;

            if (direction == TraversalDirection.Backward)
                extents = extents.Reverse();

            // The LINQ query is lazy, so ToArray runs it inside the lock, and callers get a copy
            // that later GetExtent calls cannot change.
            return extents.ToArray();
        }
    }

    public StorageExtent GetExtent(ExtentRange er, IStorageEngine? storageEngine = null)
    {
        lock (_sync)
        {
            if (_extents.TryGetValue(er, out var extent))
                return extent;
            
            // A supplied engine is only used for a range that has no extent yet; an existing
            // extent is returned as it stands.
            storageEngine ??= _storageEngines[0];

            var dataFilePath = Path.Combine(ExtentStorage.ExtentDirectoryPath(_extentsPath, er), storageEngine.ExtentDataFileName);

            _log.Information(
                "Initializing empty extent {ExtentRange} with storage engine {StorageEngine} at {DataFile}",
                er,
                storageEngine.GetType().Name,
                dataFilePath);
            
            extent = storageEngine.CreateExtent(er, dataFilePath);
            
            _extents.Add(er, extent);

            return extent;
        }
    }

    public void Dispose()
    {
        IEnumerable<IDisposable> toDispose;
        lock (_sync)
        {
            // The extents are copied and cleared under the lock but disposed outside it, so no
            // extent's Dispose runs while _sync is held.
            toDispose = _extents.Values.ToArray();
            _extents.Clear();
        }

        foreach (var extent in toDispose)
        {
            extent.Dispose();
        }
    }
}
