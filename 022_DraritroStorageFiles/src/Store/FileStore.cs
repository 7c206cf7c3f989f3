/*
 * Keeps a key-to-JSON-blob map in an append-only log file and gives transactional access to it.
 * Load picks the newest log file for a prefix, and the first CurrentSnapshot reads that file into
 * a snapshot. Each FileStoreTransaction stages sets and deletes against the snapshot taken when it
 * began. Commit turns the staged changes into one frame, which is appended to disk and applied to
 * a fresh copy of the in-memory map under one lock, so readers holding an older snapshot are
 * unaffected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Draritro.Storage.Files.Format;

namespace Draritro.Storage.Files.Store
{
    public sealed class FileStore
    {
        /// <summary>
        /// Counter part of the log file name. It is set only by the constructor, so CurrentPath
        /// stays the same for the life of the instance.
        /// </summary>
        private int _counter;

        /// <summary>
        /// Null until the first successful read or a write. After that it is the in-memory image of
        /// the log and is replaced, not mutated, on each commit.
        /// </summary>
        private FileStoreSnapshot? _snapshot;

        private readonly object _sync = new object();

        private FileStore(string path, string prefix, int counter)
        {
            Prefix   = prefix;
            BasePath = path;
            _counter = counter;
        }

        public string Prefix { get; }

        public string BasePath { get; }

        #region Load

        public static FileStore Load(string prefix, string path)
        {
            // Example: documents.3.log and documents.7.log give counters 3 and 7, and 7 is kept.
            // Names that fail parsing, such as documents.old.log, are filtered out and left on
            // disk.
            var logFiles = Directory.EnumerateFiles(path, prefix + ".*")
                                    .Select(filepath =>
                                     {
                                         if (!TryParseFileName(filepath, out var filePrefix, out var counter))
                                         {
                                             return null;
                                         }

                                         return new { filepath, filePrefix, counter };
                                     })
                                    .Where(logFile => logFile?.filePrefix == prefix)
                                    .OrderByDescending(logFile => logFile.counter)
                                    .ToList();

            // The highest counter is taken as the kept file and the rest are deleted; failures to
            // delete are ignored.
            var latest = logFiles.FirstOrDefault();
            foreach (var file in logFiles.Skip(1))
            {
                try
                {
                    if (file != null)
                    {
                        File.Delete(file.filepath);
                    }
                }
                catch
                {
                    // ignored
                }
            }

            if (latest != null)
            {
                return new FileStore(path, latest.filePrefix, latest.counter);
            }

            // With no matching file, an empty prefix.1.log is created, so the store starts with
            // counter 1 and a path that exists.
            var newest = prefix + ".1.log";
            latest = new { filepath = System.IO.Path.Combine(path, newest), filePrefix = prefix, counter = 1 };
            File.Create(latest.filepath)
                .Dispose();

            return new FileStore(path, latest.filePrefix, latest.counter);
        }

        #endregion

        #region Transactional Access

        public FileStoreTransaction BeginTransaction()
        {
            lock (_sync)
            {
                // The snapshot is taken under the lock. Commits are not checked against it: frames
                // apply in commit order, so the last commit to set an id wins.
                var snapshot = CurrentSnapshot();

                return new FileStoreTransaction(this, snapshot);
            }
        }

        public FileStoreSnapshot CurrentSnapshot()
        {
            lock (_sync)
            {
                if (_snapshot.HasValue)
                {
                    return _snapshot.Value;
                }

                // After a successful load, later reads reuse the in-memory map that WriteFrame
                // keeps current.
                var frames   = JsonFile.LoadFromDisk(CurrentPath());
                var snapshot = new FileStoreSnapshot(frames);
                _snapshot = snapshot;

                return snapshot;
            }
        }

        public string CurrentPath()
        {
            lock (_sync)
            {
                return System.IO.Path.Combine(BasePath, $"{Prefix}.{_counter}.log");
            }
        }

        private static bool TryParseFileName(string filepath, out string prefix, out int counter)
        {
            // Example: /data/documents.12.log splits into documents, 12 and log, giving prefix
            // documents and counter 12. documents.log has only two parts and is rejected.
            var parts = System.IO.Path.GetFileName(filepath)
                                      .Split('.');

            if (parts.Length != 3)
            {
                prefix  = null;
                counter = 0;
                return false;
            }

            if (parts[2] != "log")
            {
                prefix  = null;
                counter = 0;
                return false;
            }

            prefix = parts[0];
            if (int.TryParse(parts[1], out counter))
            {
                return true;
            }

            prefix  = null;
            counter = 0;

            return false;
        }

        #endregion

        #region Internal

        internal void WriteFrame(JsonFrame frame)
        {
            lock (_sync)
            {
                // The disk write comes first, so if the append throws, the in-memory snapshot
                // stays as it was. Holding the lock across both steps keeps frames in the file and
                // in memory in the same order.
                JsonFile.WriteFrameToDisk(CurrentPath(), frame);

                // Copying instead of editing in place leaves the map behind earlier snapshots
                // untouched. With no snapshot loaded yet, the frame is applied to an empty map.
                var mut = _snapshot?.Clone() ?? new Dictionary<string, JsonBlob>();
                frame.Apply(mut);
                _snapshot = new FileStoreSnapshot(mut);
            }
        }

        #endregion
    }

    public readonly struct FileStoreSnapshot
    {
        private readonly IReadOnlyDictionary<string, JsonBlob> _snapshot;

        internal FileStoreSnapshot(IReadOnlyDictionary<string, JsonBlob> snapshot)
        {
            _snapshot = snapshot;
        }

        public int Count => _snapshot.Count;

        public bool Contains(string id)
        {
            return _snapshot.ContainsKey(id);
        }

        public bool TryGet<T>(string id, out T value)
        {
            if (_snapshot.TryGetValue(id, out var blob))
            {
                value = blob.Read<T>();
                return true;
            }

            value = default(T);
            return false;
        }

        public T Get<T>(string id)
        {
            // Indexes directly, so an unknown id throws KeyNotFoundException instead of returning
            // default.
            return _snapshot[id]
               .Read<T>();
        }

        internal Dictionary<string, JsonBlob> Clone()
        {
            return new Dictionary<string, JsonBlob>(_snapshot);
        }

        internal IEnumerable<KeyValuePair<string, JsonBlob>> All()
        {
            return _snapshot;
        }
    }

    public sealed class FileStoreTransaction
    {
        private bool _isComplete;

        private readonly FileStore _log;

        private readonly FileStoreSnapshot _snapshot;

        /// <summary>
        /// Keyed by id, so repeated Set or Delete calls on one id keep only the last. An id is
        /// never in both maps at once, because Set drops any pending delete and Delete drops any
        /// pending set.
        /// </summary>
        private Dictionary<string, JsonTransactionSet> _set =
            new Dictionary<string, JsonTransactionSet>();

        private Dictionary<string, JsonTransactionDelete> _delete =
            new Dictionary<string, JsonTransactionDelete>();

        internal FileStoreTransaction(FileStore log, FileStoreSnapshot snapshot)
        {
            _log      = log;
            _snapshot = snapshot;
        }

        public FileStoreTransaction Set(string id, object value)
        {
            if (_isComplete)
            {
                throw new Exception("The transaction is already complete");
            }

            _delete.Remove(id);
            _set[id] = new JsonTransactionSet
                       {
                           Id    = id,
                           Value = value
                       };

            return this;
        }

        public FileStoreTransaction Delete(string id, out bool deleted)
        {
            if (_isComplete)
            {
                throw new Exception("The transaction is already complete");
            }

            // Example: Set(a) then Delete(a), with a absent from the snapshot, still gives deleted
            // true and stages a delete. An id in neither place gives false and stages nothing.
            deleted = _set.Remove(id);

            if (!deleted)
            {
                deleted = CurrentSnapshot()
                    .Contains(id);
            }

            if (deleted)
            {
                _delete[id] = new JsonTransactionDelete
                              {
                                  Id = id
                              };
            }

            return this;
        }

        public FileStoreSnapshot CurrentSnapshot()
        {
            if (_isComplete)
            {
                throw new Exception("The transaction is already complete");
            }

            return _snapshot;
        }

        public void Commit()
        {
            if (_isComplete)
            {
                throw new Exception("The transaction is already complete");
            }

            // The transaction is marked complete before writing, so if WriteFrame throws it cannot
            // be committed again.
            _isComplete = true;

            var frame = new JsonFrame
                        {
                            Transaction = new JsonTransaction
                                          {
                                              Set    = _set.Values.ToList(),
                                              Delete = _delete.Values.ToList()
                                          }
                        };

            _log.WriteFrame(frame);
        }
    }
}
