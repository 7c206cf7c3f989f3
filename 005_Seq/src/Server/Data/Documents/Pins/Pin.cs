/*
 * Stored document recording that an event, identified by its id, is pinned with a pin type for an
 * owner, and when that pin was created in UTC.
 */
using System;

namespace Seq.Server.Data.Documents.Pins
{
    public class Pin : Document
    {
        [Obsolete("Persistence constructor")]
        public Pin()
        {
        }

        /// <summary>
        /// Sets CreatedUtc from the clock and leaves AssignedByUserId and Notes null.
        /// </summary>
        public Pin(PinType pinType, string ownerId, string eventId)
        {
            PinType = pinType;
            OwnerId = ownerId;
            EventId = eventId;
            CreatedUtc = DateTime.UtcNow;
        }

        public PinType PinType { get; set; }
        public string OwnerId { get; set; }
        public string EventId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string AssignedByUserId { get; set; }
        public string Notes { get; set; }
    }
}
