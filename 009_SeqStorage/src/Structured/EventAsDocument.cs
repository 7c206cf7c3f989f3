/*
 * Maps event GUIDs to document ids made of the "event-" prefix and the GUID's 32 hex digits in "N"
 * format, and back again; ToEventKey returns null instead of throwing on null input, a wrong
 * length or prefix, or non-hex text.
 */
using System;
using Seq.Storage.Structured;

namespace Seq.Storage.Structured
{
    public static class EventAsDocument
    {
        const string IdPrefix = "event-";

        public static Guid? ToEventKey(string entityId)
        {
            if (entityId == null) return null;
            if (entityId.Length != IdPrefix.Length + 32 ||
                !entityId.StartsWith(IdPrefix))
                return null;

            Guid key;
            if (!Guid.TryParseExact(entityId.Substring(IdPrefix.Length), "N", out key))
                return null;

            return key;
        }

        public static string ToEventDocumentId(Guid eventId)
        {
            return IdPrefix + eventId.ToString("N");
        }
    }
}
