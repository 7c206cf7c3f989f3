using System.Collections.Immutable;

namespace Seq.Metastore.Caching;

/// <summary>
/// Every document's JSON held in memory. Readers see the latest snapshot without locking; writers
/// take the lock with BeginWrite and release it with EndWrite.
/// </summary>
public class UnboundedDocumentCache
{
    readonly object _writeLock = new();
    volatile ImmutableSortedDictionary<string, string> _documents = ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal);

    public void BeginWrite()
    {
        Monitor.Enter(_writeLock);
    }

    public void EndWrite()
    {
        Monitor.Exit(_writeLock);
    }

    public void Clear()
    {
        _documents = _documents.Clear();
    }

    public void Set(string id, string json)
    {
        _documents = _documents.SetItem(id, json);
    }

    public void Remove(string id)
    {
        _documents = _documents.Remove(id);
    }

    public bool TryGet(string id, out string? json)
    {
        return _documents.TryGetValue(id, out json);
    }

    /// <summary>
    /// Ids starting with the prefix, in ordinal order, from the snapshot current at the call.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Enumerate(string idPrefix)
    {
        return _documents.Where(kvp => kvp.Key.StartsWith(idPrefix, StringComparison.Ordinal));
    }
}
