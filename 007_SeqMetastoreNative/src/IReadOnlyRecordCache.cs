/*
 * Read-only view of a cache that maps each document id to its record key and its JSON text.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Flare;

namespace Seq.Metastore.Native;

public interface IReadOnlyRecordCache
{
    bool TryGetRecordId(string documentId, out Key recordId);
    bool TryGetDocument(string documentId, [NotNullWhen(true)] out string? document);
    IEnumerable<KeyValuePair<string, string>> Enumerate();
}
