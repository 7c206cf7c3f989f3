using System.Collections.Immutable;

namespace Seq.Metastore.Caching;

/// <summary>
/// Every document's JSON held in memory. Readers see the latest snapshot without locking; writers
/// change it only between BeginWrite and EndWrite.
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
        EnsureWriting();
        _documents = _documents.Clear();
    }

    public void Set(string id, string json)
    {
        EnsureWriting();
        _documents = _documents.SetItem(id, json);
    }

    public void Remove(string id)
    {
        EnsureWriting();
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

    void EnsureWriting()
    {
        if (!Monitor.IsEntered(_writeLock))
            throw new InvalidOperationException("The cache is being changed outside BeginWrite and EndWrite.");
    }
}
