/*
 * Legacy watch document holding an owner, description and app instance, a signal filter, signal
 * ids, and a counter with its reset time. WatchesToDashboards converts these watches into
 * dashboard charts.
 */
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Signals;
using System;
using System.Collections.Generic;

namespace Seq.Server.Data.Documents.Legacy.Watches
{
    public class Watch : Document
    {
        public string OwnerId { get; set; }

        public string Description { get; set; }

        public string AppInstanceId { get; set; }

        public SignalFilter SignalFilter { get; set; }

        public List<string> SignalIds { get; set; }

        public long CountSinceReset { get; set; }

        public DateTime ResetAtUtc { get; set; }

        /// <summary>
        /// Leaves SignalIds null, which is why the conversion falls back to an empty list.
        /// </summary>
        [Obsolete("Persistence constructor")]
        public Watch()
        {
        }

        public Watch(string ownerId, string description, string appInstanceId)
        {
            if (ownerId == null) throw new ArgumentNullException(nameof(ownerId));
            if (description == null) throw new ArgumentNullException(nameof(description));
            if (appInstanceId == null) throw new ArgumentNullException(nameof(appInstanceId));

            OwnerId = ownerId;
            Description = description;
            AppInstanceId = appInstanceId;
            // A new watch starts its count window now, in UTC, with no signals.
            ResetAtUtc = DateTime.UtcNow;
            SignalIds = new List<string>();
        }
    }
}
