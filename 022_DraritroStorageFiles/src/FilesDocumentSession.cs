/*
 * Exposes the shared FileStore as a document session that commits on every write. Each Store,
 * Remove and Import opens its own FileStore transaction and commits it at once, so every call
 * becomes one frame appended to the log file. Reads go to the store's current in-memory snapshot.
 * Several sessions can share one FileStore and see each other's committed writes.
 */
using System;
using System.Collections.Generic;
using Draritro.Documents;
using Draritro.Serialization;
using Draritro.Storage.Files.Store;

namespace Draritro.Storage.Files
{
    public sealed class FilesDocumentSession : DocumentSession
    {
        private readonly FileStore _files;

        internal FilesDocumentSession(FileStore files)
        {
            _files = files;
        }

        #region DocumentSession

        public override void Store(string id, object document)
        {
            _files.BeginTransaction()
                  .Set(id, document)
                  .Commit();
        }

        public override bool TryLoad<TDocument>(string id, out TDocument document)
        {
            // TryGet reports true whenever the id exists, even if the stored value reads back as
            // null or default.
            if (_files.CurrentSnapshot().TryGet(id, out document))
            {
                return true;
            }

            document = default(TDocument);
            return false;
        }

        public override IEnumerable<KeyValuePair<string, TDocument>> Enumerate<TDocument>(string idPrefix = null)
        {
            idPrefix = idPrefix ?? DraritroDocument.GetIdPrefix<TDocument>();

            // The snapshot is captured on the first MoveNext, not when Enumerate is called. Writes
            // committed during iteration replace the store's snapshot with a new copy and do not
            // show up here.
            foreach (var (id, blob) in _files.CurrentSnapshot().All())
            {
                if (!id.StartsWith(idPrefix))
                {
                    continue;
                }

                var document = blob.Read<TDocument>();
                if (document == null)
                {
                    continue;
                }

                yield return new KeyValuePair<string, TDocument>(id, document);
            }
        }

        public override bool Remove(string id)
        {
            // deleted is true if the id exists in the snapshot, and the commit runs either way.
            _files.BeginTransaction()
                  .Delete(id, out var deleted)
                  .Commit();
            return deleted;
        }

        public override IEnumerable<KeyValuePair<string, string>> ExportAll<TDocument>()
        {
            foreach (var (id, blob) in _files.CurrentSnapshot().All())
            {
                yield return new KeyValuePair<string, string>(id, blob.ToString());
            }
        }

        public override void Import(string id, string json)
        {
            var document = DraritroSerializer.Deserialize<object>(json);
            _files.BeginTransaction()
                  .Set(id, document)
                  .Commit();
        }

        #endregion

        public override void Dispose()
        {
        }
    }
}
