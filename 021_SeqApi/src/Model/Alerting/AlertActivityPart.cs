/*
 * Holds an alert's run-time activity: the last check and whether it triggered or failed, any
 * suppression time, the total occurrence count, and recent occurrences and their ranges.
 */
using System;
using System.Collections.Generic;

namespace Seq.Api.Model.Alerting {
    public class AlertActivityPart {
        public DateTime? LastCheck { get; set; }

        public bool LastCheckTriggered { get; set; }

        public List<string> LastCheckFailures { get; set; }

        public DateTime? SuppressedUntil { get; set; }

        public int TotalOccurrences { get; set; }

        public List<AlertOccurrencePart> RecentOccurrences { get; set; }

        public List<AlertOccurrenceRangePart> RecentOccurrenceRanges { get; set; }

        public DateTime? LastEarlierOccurrence { get; set; }
    }
}
