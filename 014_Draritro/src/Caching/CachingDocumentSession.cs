/*
 * A document session that answers reads from an UnboundedDocumentCache and sends removals and
 * imports to a session on the inner store. Write enters the cache's write section, checks the
 * disable token, opens one inner session on first use and reuses it, then runs the change. Each
 * change updates the inner store before the cache, so an exception from the inner session leaves
 * the cache untouched.
 */
using Draritro.Documents;
using Draritro.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace Draritro.Caching
{
    /// <summary>
    /// Reads from the cache; each write goes to the inner store first, then to the cache, under the
    /// cache's write lock. Once writes are disabled every write throws.
    /// </summary>
    public sealed class CachingDocumentSession : DocumentSession
    {
        private readonly DocumentStore _inner;
        private readonly UnboundedDocumentCache _cache;
        private readonly CancellationToken _disableWrites;
        /// <summary>
        /// Stays null until the first write, so Dispose has nothing to close if no write ever
        /// happened.
        /// </summary>
        private DocumentSession? _innerSession;

        public CachingDocumentSession(DocumentStore inner, UnboundedDocumentCache cache, CancellationToken disableWrites)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _disableWrites = disableWrites;
        }

        public override bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class
        {
            if (_cache.TryGet(id ?? throw new ArgumentNullException(nameof(id)), out var json))
            {
                document = DraritroSerializer.Deserialize<TDocument>(json!);
                return true;
            }

            document = null;
            return false;
        }

        public override IEnumerable<TDocument> LoadAll<TDocument>()
        {
            // ToList deserializes every document now rather than on each enumeration.
            return UnsafeEnumerate<TDocument>().Select(kvp => DraritroSerializer.Deserialize<TDocument>(kvp.Value)).ToList();
        }

        public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>()
        {
            return _cache.Enumerate(DraritroDocument.GetIdPrefix<TDocument>());
        }

        public override bool Remove<TDocument>(string id)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            return Write(session =>
            {
                var removed = session.Remove<TDocument>(id);
                // The cache entry is removed whether or not the inner store had the document.
                _cache.Remove(id);
                return removed;
            });
        }

        public override void Import(string id, string json)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            if (json == null)
                throw new ArgumentNullException(nameof(json));

            Write(session =>
            {
                session.Import(id, json);
                _cache.Set(id, json);
                // Returns 0 only to satisfy Write's result type.
                return 0;
            });
        }

        public override void Dispose()
        {
            _innerSession?.Dispose();
        }

        private TResult Write<TResult>(Func<DocumentSession, TResult> write)
        {
            _cache.BeginWrite();
            try
            {
                // Checked inside the write section, so once writes are disabled no new change
                // starts; the finally block still releases the section.
                _disableWrites.ThrowIfCancellationRequested();
                _innerSession ??= _inner.BeginSession();
                return write(_innerSession);
            }
            finally
            {
                _cache.EndWrite();
            }
        }
    }
}
