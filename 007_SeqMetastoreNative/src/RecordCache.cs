/*
 * Immutable snapshot of two maps keyed by document id: one gives each record key and the other the
 * JSON text. The JSON map is sorted by ordinal comparison, so enumeration returns documents in
 * ordinal id order. Changes are made on a builder copy, which then produces a new snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Flare;

namespace Seq.Metastore.Native;

class RecordCache : IReadOnlyRecordCache
{
    readonly ImmutableDictionary<string, Key> _documentToRecord;
    readonly ImmutableSortedDictionary<string, string> _documents;

    public RecordCache()
    {
        _documentToRecord = ImmutableDictionary<string, Key>.Empty;
        // The ordinal comparer matches the ordinal StartsWith used for prefix filtering.
        _documents = ImmutableSortedDictionary<string, string>.Empty.WithComparers(StringComparer.Ordinal);
    }

    public RecordCache(ImmutableDictionary<string, Key> documentToRecord, ImmutableSortedDictionary<string, string> documents)
    {
        _documentToRecord = documentToRecord;
        _documents = documents;
    }

    public RecordCacheBuilder ToBuilder()
    {
        return new RecordCacheBuilder(_documentToRecord, _documents);
    }

    public bool TryGetRecordId(string documentId, out Key recordId)
    {
        return _documentToRecord.TryGetValue(documentId, out recordId);
    }

    public bool TryGetDocument(string documentId, [NotNullWhen(true)] out string? document)
    {
        return _documents.TryGetValue(documentId, out document);
    }

    public IEnumerable<KeyValuePair<string, string>> Enumerate()
    {
        // The sorted map is returned directly; it is immutable, so callers cannot change it.
        return _documents;
    }
}
