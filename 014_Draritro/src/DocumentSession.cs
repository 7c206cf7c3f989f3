using Draritro.Documents;
using Draritro.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Draritro
{
    /// <summary>
    /// Sessions are written against one of two forms of the same operations: Store by id, Enumerate,
    /// Remove by id and ExportAll; or Store of an identifiable document, LoadAll, Remove of a type and
    /// UnsafeEnumerate. A session overrides one of each pair and the other form calls it.
    /// </summary>
    public abstract class DocumentSession : IDisposable
    {
        public abstract bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class;

        public abstract void Import(string id, string json);

        public abstract void Dispose();

        public virtual void Store(IIdentifiable document)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            if (document.Id == null)
                throw new ArgumentException("A document id must be allocated.");

            Store(document.Id, document);
        }

        public virtual void Store(string id, object document)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            if (document == null)
                throw new ArgumentNullException(nameof(document));

            Import(id, DraritroSerializer.Serialize(document));
        }

        public virtual IEnumerable<TDocument> LoadAll<TDocument>() where TDocument : class
        {
            return Enumerate<TDocument>().Select(kvp => kvp.Value).ToList();
        }

        /// <summary>
        /// A null prefix means the type's own prefix; the empty prefix matches every id.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<string, TDocument>> Enumerate<TDocument>(string? idPrefix = null) where TDocument : class
        {
            idPrefix ??= DraritroDocument.GetIdPrefix<TDocument>();
            return UnsafeEnumerate<object>()
                .Where(kvp => kvp.Key.StartsWith(idPrefix, StringComparison.Ordinal))
                .Select(kvp => new KeyValuePair<string, TDocument>(kvp.Key, DraritroSerializer.Deserialize<TDocument>(kvp.Value)))
                .ToList();
        }

        public virtual IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>() where TDocument : class
        {
            var idPrefix = DraritroDocument.GetIdPrefix<TDocument>();
            return ExportAll<TDocument>().Where(kvp => kvp.Key.StartsWith(idPrefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// Every document, whatever its type.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<string, string>> ExportAll<TDocument>() where TDocument : class
        {
            return UnsafeEnumerate<object>();
        }

        public virtual bool Remove<TDocument>(string id) where TDocument : class
        {
            return Remove(id);
        }

        public virtual bool Remove(string id)
        {
            return Remove<object>(id);
        }

        public string NewId<TDocument>()
        {
            return DraritroDocument.GetIdPrefix<TDocument>() + Guid.NewGuid().ToString("n");
        }
    }
}
