/*
 * Converts between event keys and document ids made of a prefix plus 32 hex digits. ToEventKey
 * returns null for any id that does not match, and TryToEventKey returns false.
 */
using Flare;

namespace Seq.Engine.Semantics;

public static class EventAsDocument
{
    const string IdPrefix = "event-";

    // event-{32 HEX DIGITS OF THE EVENT KEY}
    public static bool TryToEventKey(string entityId, bool ignoreCase, out Key key)
    {
        if (ToEventKey(entityId, ignoreCase) is { } result)
        {
            key = result;
            return true;
        }

        key = default;
        return false;
    }

    public static Key? ToEventKey(string? entityId, bool ignoreCase)
    {
        if (entityId == null)
            return null;

        // The id must be exactly 38 characters: 6 for the prefix and 32 digits. ignoreCase relaxes
        // only the prefix comparison, since the hex digits parse in either case.
        if (entityId.Length != IdPrefix.Length + 32 ||
            !entityId.StartsWith(IdPrefix, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            return null;

        if (!Guid.TryParseExact(entityId[IdPrefix.Length..], "N", out var guid))
            return null;

        return new Key(guid);
    }

    public static string ToEventDocumentId(this Key key)
    {
        // The "N" format writes the 32 digits without hyphens, so the result parses back through
        // ToEventKey.
        return $"{IdPrefix}{key.AsGuid():N}";
    }
}
