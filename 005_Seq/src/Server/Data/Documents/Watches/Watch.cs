/*
 * Stored document for a watch: its owner, the app instance that reacts to it, the signals or
 * signal filter that select its events, and a running count with the UTC time of its last reset.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Data.Documents.Signals;

namespace Seq.Server.Data.Documents.Watches
{
    public class Watch : Document
    {
        public string OwnerId { get; set; }
        public string Description { get; set; }
        public string AppInstanceId { get; set; }

        public Seq.Server.Data.Documents.Signals.SignalFilter SignalFilter { get; set; }
        public List<string> SignalIds { get; set; }
        /// <summary>
        /// CountSinceReset goes with ResetAtUtc, which the constructor sets to the creation time.
        /// </summary>
        public long CountSinceReset { get; set; }
        public DateTime ResetAtUtc { get; set; }

        public WatchDisplayStyle DisplayStyle { get; set; }

        [Obsolete("Persistence constructor")]
        public Watch()
        {
        }

        /// <summary>
        /// Owner, description and app instance id are required. SignalIds starts as an empty list
        /// for watches built here, which SignalDeletedPolicy's Contains call relies on. The
        /// persistence constructor leaves it to the stored data.
        /// </summary>
        public Watch(string ownerId, string description, string appInstanceId)
        {
            if (ownerId == null) throw new ArgumentNullException("ownerId");
            if (description == null) throw new ArgumentNullException("description");
            if (appInstanceId == null) throw new ArgumentNullException("appInstanceId");
            OwnerId = ownerId;
            Description = description;
            AppInstanceId = appInstanceId;
            ResetAtUtc = DateTime.UtcNow;
            SignalIds = new List<string>();
        }
    }
}
