/*
 * A read view over the document cache: the record key and the JSON for a document id, and
 * enumeration of id–JSON pairs.
 */
using System.Diagnostics.CodeAnalysis;
using Flare;

namespace Draritro.Storage.Native;

public interface IReadOnlyRecordCache
{
    bool TryGetRecordId(string documentId, out Key recordId);
    bool TryGetDocument(string documentId, [NotNullWhen(true)] out string? document);
    IEnumerable<KeyValuePair<string, string>> Enumerate();
}
