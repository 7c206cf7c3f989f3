/*
 * Holds one notification channel's settings as settable properties; the contributing-event limit
 * is nullable, and the overrides dictionary stays null until assigned.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Alerting {
    public class NotificationChannelPart {
        public string Id { get; set; }

        public string NotificationMessage { get; set; }

        public bool IncludeContributingEvents { get; set; }

        /// <summary>
        /// Null leaves the limit unset, which is distinct from a limit of 0.
        /// </summary>
        public int? IncludedContributingEventLimit { get; set; }

        public string NotificationAppInstanceId { get; set; }

        public Dictionary<string, string> NotificationAppSettingOverrides { get; set; }
    }
}
