/*
 * Mutable working copy of a RecordCache, used inside a write transaction. Map and Unmap change
 * both maps together so their counts stay equal, and ToImmutable produces the snapshot that a
 * commit publishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Flare;

namespace Seq.Metastore.Native;

class RecordCacheBuilder : IReadOnlyRecordCache
{
    readonly ImmutableDictionary<string, Key>.Builder _documentToRecord;
    readonly ImmutableSortedDictionary<string, string>.Builder _documents;

    public RecordCacheBuilder(ImmutableDictionary<string, Key> documentToRecord, ImmutableSortedDictionary<string, string> documents)
    {
        // Maps of unequal size mean some id lacks a key or a document, so the copy is refused.
        if (documentToRecord.Count != documents.Count)
            throw new ArgumentException("Document count differs from key count.");

        _documentToRecord = documentToRecord.ToBuilder();
        _documents = documents.ToBuilder();
    }

    public RecordCache ToImmutable()
    {
        return new RecordCache(_documentToRecord.ToImmutable(), _documents.ToImmutable());
    }

    public void Map(string documentId, Key recordId, string document)
    {
        // An existing id is overwritten in both maps, so storing the same id twice leaves one
        // entry.
        _documents[documentId] = document;
        _documentToRecord[documentId] = recordId;
    }

    public void Unmap(string documentId)
    {
        // Unmapping an id that is not present does nothing.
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

    public IEnumerable<KeyValuePair<string, string>> Enumerate()
    {
        // Returns a snapshot, so later Map or Unmap calls do not change a sequence already handed
        // out.
        return _documents.ToImmutable();
    }
}
