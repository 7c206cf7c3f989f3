namespace Flare.Events.Semantics
{
    using System;

    /// <summary>
    /// Provides logic and encoding rules for storing an event as a document for inspection.
    /// </summary>
    public static class EventAsDocument
    {
        private const string IdPrefix = "event-";

        /// <summary>
        /// Converts a given entity ID to an event key.
        /// </summary>
        public static Guid? ToEventKey(string? entityId)
        {
            if (entityId == null)
            {
                return null;
            }
            
            // A valid id is "event-" plus 32 hex digits, 38 characters in all. Any other shape
            // gives null and never throws.
            if (entityId.Length != (IdPrefix.Length + 32) || !entityId.StartsWith(IdPrefix))
            {
                return null;
            }
            
            // The "N" format means no hyphens or braces, so this reverses ToEventDocumentId
            // exactly.
            if (!Guid.TryParseExact(entityId.Substring(IdPrefix.Length), "N", out Guid eventKey))
            {
                return null;
            }

            return eventKey;
        }

        /// <summary>
        /// Converts an event ID to a document ID.
        /// </summary>
        public static string ToEventDocumentId(Guid eventId)
        {
            return IdPrefix + eventId.ToString("N");
        }
    }
}
