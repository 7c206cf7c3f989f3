/*
 * Stored record tying an owner id to an event id, stamped with its creation time in UTC.
 */
using System;

namespace Seq.Server.Data.Documents.Pins
{
    public class Permalink : Document
    {
        [Obsolete("Persistence constructor")]
        public Permalink()
        {
        }

        /// <summary>
        /// CreatedUtc comes from the current UTC clock; the persistence constructor leaves every
        /// property unset.
        /// </summary>
        public Permalink(string ownerId, string eventId)
        {
            OwnerId = ownerId;
            EventId = eventId;
            CreatedUtc = DateTime.UtcNow;
        }

        public string OwnerId { get; set; }
        public string EventId { get; set; }
        public DateTime CreatedUtc { get; set; }
    }
}
