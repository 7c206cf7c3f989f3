/*
 * An immutable snapshot that pairs two maps by document id: one from id to record key, and one
 * from id to JSON, sorted by ordinal id. Each commit replaces the whole snapshot, so a reader
 * holding one always sees a fixed state. Changes are made through ToBuilder.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Flare;

namespace Draritro.Storage.Native;

internal class RecordCache : IReadOnlyRecordCache
{
    private readonly ImmutableDictionary<string, Key> _documentToRecord;
    private readonly ImmutableSortedDictionary<string, string> _documents;

    public RecordCache()
    {
        _documentToRecord = ImmutableDictionary<string, Key>.Empty;
        // The ordinal comparer makes Enumerate yield documents in ordinal id order.
        _documents = ImmutableSortedDictionary<string, string>.Empty.WithComparers(StringComparer.Ordinal);
    }

    public RecordCache(
        ImmutableDictionary<string, Key> documentToRecord,
        ImmutableSortedDictionary<string, string> documents)
    {
        _documentToRecord = documentToRecord;
        _documents = documents;
    }

    public RecordCacheBuilder ToBuilder()
    {
        return new(_documentToRecord, _documents);
    }

    public bool TryGetRecordId(string documentId, out Key recordId)
    {
        return _documentToRecord.TryGetValue(documentId, out recordId);
    }

    public bool TryGetDocument(string documentId, [NotNullWhen(true)] out string? document)
    {
        return _documents.TryGetValue(documentId, out document);
    }

    public IEnumerable<KeyValuePair<string, string>> Enumerate() => _documents;
}
