/*
 * Ties activity to an alert by AlertId, with its title, owner, notification level and the ids of
 * app instances to notify.
 */
using System.Collections.Generic;
using Seq.Api.Model.LogEvents;

namespace Seq.Api.Model.Alerting {
    public class AlertStateEntity : Entity {
        public string AlertId { get; set; }

        public string Title { get; set; }

        public string OwnerId { get; set; }

        public List<string> NotificationAppInstanceIds { get; set; }

        public AlertActivityPart Activity { get; set; }

        public LogEventLevel NotificationLevel { get; set; }
    }
}
