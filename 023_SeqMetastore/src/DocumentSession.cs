using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Linq;
using Seq.Metastore.Documents;
using Seq.Metastore.Serialization;

namespace Seq.Metastore;

/// <summary>
/// Loads, stores and removes JSON documents by id. Store and Remove of a document check its
/// version against the stored copy, unless a store does this itself.
/// </summary>
public abstract class DocumentSession : IDisposable
{
    public abstract bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class;

    public abstract IEnumerable<TDocument> LoadAll<TDocument>() where TDocument : class;

    public abstract bool Remove<TDocument>(string id) where TDocument : class;

    /// <summary>
    /// Raw id and JSON of every document whose id carries the type's prefix.
    /// </summary>
    public abstract IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>() where TDocument : class;

    public abstract void Import(string id, string json);

    public abstract void Dispose();

    public virtual void Store(IIdentifiable document)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        if (document.Id == null)
            throw new ArgumentException("A document id must be allocated.");

        var prepared = VersionedDocument.PrepareStore(document, LoadJsonIfVersioned(document));
        Import(document.Id, prepared.Json);
        prepared.Complete();
    }

    public virtual bool Remove<TDocument>(TDocument document) where TDocument : class, IIdentifiable
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        if (document.Id == null)
            throw new ArgumentException("A document id must be allocated.");

        var json = LoadJsonIfVersioned(document);
        if (json != null)
            VersionedDocument.EnsureCurrent(document, json);

        return Remove<TDocument>(document.Id);
    }

    /// <summary>
    /// Null when the document is missing.
    /// </summary>
    public TDocument? Load<TDocument>(string id) where TDocument : class
    {
        return TryLoad<TDocument>(id, out var document) ? document : null;
    }

    public string NewId<TDocument>()
    {
        return MetastoreDocument.GetIdPrefix<TDocument>() + Guid.NewGuid().ToString("n");
    }

    /// <summary>
    /// The JSON with the id embedded, for an imported document that carries none.
    /// </summary>
    protected static string EmbedId(string id, string json)
    {
        var document = DocumentSerializer.Deserialize<JObject>(json);
        if (document.Value<string>("Id") != null)
            return json;

        document.Remove("Id");
        document.AddFirst(new JProperty("Id", id));
        return DocumentSerializer.UnsafeSerialize(document);
    }

    string? LoadJsonIfVersioned(IIdentifiable document)
    {
        if (document is not IVersionedDocument || !TryLoad<JObject>(document.Id!, out var stored))
            return null;

        return DocumentSerializer.UnsafeSerialize(stored);
    }
}
