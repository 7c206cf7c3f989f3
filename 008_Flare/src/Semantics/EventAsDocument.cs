/*
 * Converts between event keys and document ids made of "event-" followed by the key as 32 hex
 * digits, and back again; input that does not match yields null or false rather than an exception.
 */
using System;

namespace Flare.Semantics
{
    public static class EventAsDocument
    {
        const string IdPrefix = "event-";

        public static bool TryToEventKey(string entityId, bool ignoreCase, out Guid key)
        {
            // Failure leaves key as the default Guid.
            var parsedKey = ToEventKey(entityId, ignoreCase);
            if (parsedKey != null)
            {
                key = parsedKey.Value;
                return true;
            }

            key = default;
            return false;
        }

        public static Guid? ToEventKey(string entityId, bool ignoreCase)
        {
            if (entityId == null)
                return null;

            // Check prefix and length to remove most irrelevant documents without parsing them.
            // Length is 6-character prefix + 32 character hex GUID
            if (entityId.Length != 38 ||
              !entityId.StartsWith(IdPrefix, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return null;

            // Skips the six-character prefix; format N requires exactly 32 hex digits with no
            // hyphens or braces.
            if (!Guid.TryParseExact(entityId.Substring(6), "N", out var key))
                return null;

            return key;
        }

        public static string ToEventDocumentId(Guid eventId)
        {
            return string.Concat(IdPrefix, eventId.ToString("N"));
        }
    }
}
