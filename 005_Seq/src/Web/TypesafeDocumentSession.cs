using System.Diagnostics.CodeAnalysis;
using Seq.Metastore;
using Seq.Metastore.Documents;

namespace Seq.Web;

/// <summary>
/// The session that controllers use: a document is found, and removed, only through the type its
/// id belongs to, so an id taken from a request can't load one kind of document as another.
/// </summary>
sealed class TypesafeDocumentSession(DocumentSession inner) : DocumentSession
{
    public override bool TryLoad<TDocument>(string id, [NotNullWhen(true)] out TDocument? document) where TDocument : class
    {
        if (!IsOfType<TDocument>(id))
        {
            document = null;
            return false;
        }

        return inner.TryLoad(id, out document);
    }

    public override IEnumerable<TDocument> LoadAll<TDocument>() => inner.LoadAll<TDocument>();

    public override bool Remove<TDocument>(string id) => IsOfType<TDocument>(id) && inner.Remove<TDocument>(id);

    public override bool Remove<TDocument>(TDocument document) => IsOfType<TDocument>(document.Id) && inner.Remove(document);

    public override void Store(IIdentifiable document) => inner.Store(document);

    public override IEnumerable<KeyValuePair<string, string>> UnsafeEnumerate<TDocument>() => inner.UnsafeEnumerate<TDocument>();

    public override void Import(string id, string json) => inner.Import(id, json);

    public override void Dispose() => inner.Dispose();

    /// <summary>
    /// Reads of raw JSON, which the session's own version checks make, aren't documents and pass.
    /// </summary>
    static bool IsOfType<TDocument>(string? id) =>
        !typeof(IIdentifiable).IsAssignableFrom(typeof(TDocument)) ||
        id != null && MetastoreDocument.Is<TDocument>(id);
}
