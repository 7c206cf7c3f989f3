/*
 * Wraps one FileStore transaction as a document session that buffers Store, Remove and Import
 * until Commit writes them as a single frame. Reads use the snapshot taken at construction, so
 * TryLoad and Enumerate do not see changes staged through this same object. Dispose without Commit
 * writes nothing.
 */
using System;
using System.Collections.Generic;
using Draritro.Documents;
using Draritro.Serialization;
using Draritro.Storage.Files.Store;

namespace Draritro.Storage.Files
{
    public sealed class FilesDocumentTransaction : DocumentSession
    {
        private readonly FileStoreTransaction _transaction;

        internal FilesDocumentTransaction(FileStore files)
        {
            _transaction = files.BeginTransaction();
        }

        #region DocumentSession

        public override void Store(string id, object document)
        {
            _transaction.Set(id, document);
        }

        public override bool TryLoad<TDocument>(string id, out TDocument document)
        {
            // After Commit the underlying snapshot call throws, so reads only work before
            // committing. For Enumerate the throw comes on the first iteration.
            if (_transaction.CurrentSnapshot().TryGet(id, out document))
            {
                return true;
            }

            document = default(TDocument);
            return false;
        }

        public override IEnumerable<KeyValuePair<string, TDocument>> Enumerate<TDocument>(string idPrefix = null)
        {
            idPrefix = idPrefix ?? DraritroDocument.GetIdPrefix<TDocument>();

            foreach (var (id, blob) in _transaction.CurrentSnapshot().All())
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
            // Returns true if the id had a staged Set or exists in the base snapshot, even when an
            // earlier Remove on this object already staged its deletion.
            _transaction.Delete(id, out var deleted);
            return deleted;
        }

        public override IEnumerable<KeyValuePair<string, string>> ExportAll<TDocument>()
        {
            foreach (var (id, blob) in _transaction.CurrentSnapshot().All())
            {
                yield return new KeyValuePair<string, string>(id, blob.ToString());
            }
        }

        public override void Import(string id, string json)
        {
            var document = DraritroSerializer.Deserialize<object>(json);
            _transaction.Set(id, document);
        }

        #endregion

        public void Commit()
        {
            // May be called once; a second call throws.
            _transaction.Commit();
        }

        public override void Dispose()
        {
        }
    }
}
