/*
 * One detected occurrence of an alert: when it was detected, the range it covered, its
 * notification level and its notification entries.
 */
using System;
using System.Collections.Generic;
using Seq.Api.Model.LogEvents;
using Seq.Api.Model.Shared;

namespace Seq.Api.Model.Alerting {
    public class AlertOccurrencePart {
        public DateTime DetectedAt { get; set; }

        public DateTimeRangePart DetectedOverRange { get; set; }

        public LogEventLevel NotificationLevel { get; set; }

        public List<AlertNotificationPart> Notifications { get; set; }
    }
}
