/*
 * Manages one on-disk extent: a database file for a date range that is opened lazily, shared by
 * sessions, and compacted or deleted when idle. BeginSession opens the database on first use,
 * migrates it once, counts the session, and gives the database a callback that lowers the count
 * when the session ends. TryCompact goes ahead only while it holds the lock and the count is zero.
 * Compaction closes the database and checks whether any events remain. It then deletes the
 * extent's directory, or runs the system esentutl tool to release space or defragment the file.
 */
namespace Seq.Storage.Events.Extents
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using global::Serilog;
    using Seq.Storage.Isam;
    using Seq.Storage.Isam.Migration;
    using Seq.Util;

    public class Extent : IDisposable
    {
        readonly ExtentRange _range;
        readonly string _dataFile;
        readonly object _sync = new object();
        /// <summary>
        /// Volatile because HasStorage and Dispose read it without taking the lock.
        /// </summary>
        volatile SeqDB _db;
        /// <summary>
        /// Set after the first migration and cleared only when the extent's directory is deleted,
        /// so reopening the file after compaction does not migrate it again.
        /// </summary>
        bool _migrated;
        /// <summary>
        /// Sessions begun and not yet ended; TryCompact refuses to run while this is nonzero.
        /// </summary>
        int _activeSessions;

        public Extent(ExtentRange range, string dataFile)
        {
            _range = range;
            _dataFile = dataFile;
        }

        public SegmentRange FirstSegment
        {
            get { return SegmentRange.InclusiveOf(_range.StartUtc); }
        }

        public SegmentRange LastSegment
        {
            get { return SegmentRange.EndingAt(_range.EndUtc); }
        }

        public bool HasStorage
        {
            get { return _db != null || File.Exists(_dataFile); }
        }

        public ExtentRange Range { get { return _range; } }

        public SeqDBSession BeginSession(string tag = null)
        {
            // Waits up to 5 seconds for the lock, which compaction holds for its whole run. A
            // timeout is reported as the extent being offline rather than blocking the caller.
            if (!Monitor.TryEnter(_sync, 5000))
            {
                throw new SeqException("The extent " + this + " is temporarily offline");
            }

            SeqDB db;
            try
            {
                if (_db == null)
                {
                    // Opened for writes only if the range ends less than one day before now;
                    // extents that ended earlier are opened read-only.
                    var isOpenForWrites = _range.EndUtc > DateTime.UtcNow.AddDays(-1);
                    _db = new SeqDB(_dataFile, name: "Seq-Extent-" + _range, write: isOpenForWrites);
                    if (!_migrated)
                    {
                        var extentMigrator = new EventStoreMigrator();
                        extentMigrator.Migrate(_db);
                        _migrated = true;
                    }
                }

                db = _db;
                // The count is raised inside the lock so that a TryCompact waiting for the lock
                // sees this session.
                _activeSessions++;
            }
            finally
            {
                Monitor.Exit(_sync);
            }

            try
            {
                // The flag lowers the count at most once, even if the session invokes the callback
                // more than once.
                var decremented = false;
                return db.BeginSession(() =>
                {
                    if (!decremented)
                    {
                        decremented = true;
                        Monitor.Enter(_sync);
                        try
                        {
                            _activeSessions--;
                        }
                        finally
                        {
                            Monitor.Exit(_sync);
                        }
                    }
                }, tag);
            }
            catch
            {
                // If starting the session throws, no callback will ever run, so the increment made
                // above is undone here before rethrowing.
                Monitor.Enter(_sync);
                try
                {
                    _activeSessions--;
                }
                finally
                {
                    Monitor.Exit(_sync);
                }
                throw;
            }
        }

        public void Dispose()
        {
            if (_db != null)
                _db.Dispose();
        }

        public bool TryCompact(bool full = false)
        {
            if (!Monitor.TryEnter(_sync, 5000))
            {
                return false;
            }

            try
            {
                // An open session would still be using the database that Compact disposes.
                if (_activeSessions != 0)
                {
                    return false;
                }

                Compact(full);
                return true;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }

        void Compact(bool full)
        {
            if (!HasStorage)
            {
                Log.Debug("Extent {Extent} has no storage, ignoring compaction request", this);
                return;
            }

            Log.Debug("Checking contents of {Extent}...", this);
            SeqDB db;
            // If the database is closed, it is opened briefly for the check. Otherwise the shared
            // handle is taken and the field cleared, so the next BeginSession reopens the file
            // after compaction.
            if (_db == null)
            {
                db = new SeqDB(_dataFile, name: "Seq");
            }
            else
            {
                db = _db;
                _db = null;
            }

            bool hasAnyEvents;
            try
            {
                using (var session = db.BeginSession(tag: "compaction"))
                using (var store = new EventStoreExtent(session))
                {
                    // An unbounded range is used; only whether a first event exists matters.
                    hasAnyEvents = store.Get(new StorageRange()).Any();
                }
            }
            finally
            {
                // Disposed in all cases, so the file is closed before it is deleted or handed to
                // the external tool.
                db.Dispose();
            }

            if (!hasAnyEvents)
            {
                Log.Information("Exent {Extent} is empty; deleting...", this);

                var extentFolderPath = Path.GetDirectoryName(_dataFile);
                Log.Debug("Deleting directory {ExtentFolderPath}", extentFolderPath);
                // Deletes the whole folder holding the data file. Clearing the migration flag
                // makes a file recreated later go through migration again.
                Directory.Delete(extentFolderPath, recursive: true);
                _migrated = false;
            }
            else
            {
                // by default, we'll prefer to release unused space using the sparse file if possible
                var useSparseFile = !full && SeqDB.EnableSparseFileSupport;

                if (useSparseFile)
                {
                    Log.Information("Releasing unused space in {Extent}...", this);
                }
                else
                {
                    Log.Information("Defragmenting {Extent}...", this);
                }

                var msgs = new StringWriter();
                var fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "esentutl.exe");
                // The first argument form is used for the sparse-file release and the second for
                // defragmentation, matching the log messages above. The path is quoted so spaces
                // in it survive.
                var commandLineArgs = useSparseFile ? $"-z \"{_dataFile}\" -t" : $"/d /o \"{_dataFile}\"";
                var dataFileFolder = Path.GetDirectoryName(_dataFile);
                Log.Debug("Invoking {EsentUtlCmdline}", commandLineArgs);
                // Standard output and error lines both go to the same writer, which is logged in
                // full below.
                var exitCode = CaptiveProcess.Run(fileName, commandLineArgs, msgs.WriteLine,msgs.WriteLine, workingDirectory: dataFileFolder);
                Log.Debug("ESENTUTL exited with code {EsentUtlExitCode}: {EsentUtlOutput}", exitCode, msgs);
            
                // A nonzero exit throws out of TryCompact; its finally still releases the lock.
                if (exitCode != 0)
                {
                    throw new SeqException($"Defragmentation of {this} failed; ESENTUTL returned {exitCode}");
                }
            }
        }

        public override string ToString()
        {
            return _range.ToString();
        }
    }
}
