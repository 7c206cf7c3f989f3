/*
 * Wraps another document session so that loads, enumeration and export pass straight through to
 * it, while Store, Remove and Import throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using Draritro;

namespace Seq.Cluster
{
    class ReadonlyDocumentSession : DocumentSession
    {
        readonly DocumentSession _inner;

        public ReadonlyDocumentSession(DocumentSession inner)
        {
            // A null inner session is rejected here, so every forwarded call can rely on _inner
            // being set.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        /// <summary>
        /// Writes fail loudly instead of being ignored, so callers learn immediately that nothing
        /// was saved.
        /// </summary>
        public override void Store(string id, object document)
        {
            throw new InvalidOperationException("The metadata store is read-only.");
        }

        public override bool TryLoad<TDocument>(string id, out TDocument document)
        {
            return _inner.TryLoad(id, out document);
        }

        public override IEnumerable<KeyValuePair<string, TDocument>> Enumerate<TDocument>(string idPrefix = null)
        {
            return _inner.Enumerate<TDocument>(idPrefix);
        }

        public override bool Remove(string id)
        {
            throw new InvalidOperationException("The metadata store is read-only.");
        }

        public override IEnumerable<KeyValuePair<string, string>> ExportAll<TDocument>()
        {
            return _inner.ExportAll<TDocument>();
        }

        public override void Import(string id, string json)
        {
            throw new InvalidOperationException("The metadata store is read-only.");
        }

        /// <summary>
        /// The wrapper owns the inner session: disposing it also disposes the wrapped one.
        /// </summary>
        public override void Dispose()
        {
            _inner.Dispose();
        }
    }
}
