/*
 * A mutable copy of a RecordCache used within one transaction. Map and Unmap change both maps
 * together so they keep the same set of ids, and ToImmutable produces the next snapshot.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

using Flare;

namespace Draritro.Storage.Native;

internal class RecordCacheBuilder : IReadOnlyRecordCache
{
    private readonly ImmutableDictionary<string, Key>.Builder _documentToRecord;
    private readonly ImmutableSortedDictionary<string, string>.Builder _documents;

    public RecordCacheBuilder(
        ImmutableDictionary<string, Key> documentToRecord,
        ImmutableSortedDictionary<string, string> documents)
    {
        // Only the counts are compared, as a cheap check that the two maps are paired.
        if (documentToRecord.Count != documents.Count)
        {
            throw new ArgumentException("Document count differs from key count.");
        }

        _documentToRecord = documentToRecord.ToBuilder();
        _documents = documents.ToBuilder();
    }

    public RecordCache ToImmutable()
    {
        return new(_documentToRecord.ToImmutable(), _documents.ToImmutable());
    }

    /// <summary>
    /// Overwrites any existing entry, so storing an id again replaces both its JSON and its key.
    /// </summary>
    public void Map(string documentId, Key recordId, string document)
    {
        _documents[documentId] = document;
        _documentToRecord[documentId] = recordId;
    }

    /// <summary>
    /// Removing an id that is not present does nothing.
    /// </summary>
    public void Unmap(string documentId)
    {
        _documents.Remove(documentId);
        _documentToRecord.Remove(documentId);
    }

    public bool TryGetRecordId(string documentId, out Key recordId)
    {
        return _documentToRecord.TryGetValue(documentId, out recordId);
    }

    public bool TryGetDocument(string documentId, [NotNullWhen(true)] out string? document)
    {
        return _documents.TryGetValue(documentId, out document);
    }

    /// <summary>
    /// Returns a snapshot, so callers can keep enumerating even if the builder changes afterwards.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Enumerate() => _documents.ToImmutable();
}
