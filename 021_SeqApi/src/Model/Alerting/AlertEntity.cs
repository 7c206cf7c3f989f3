/*
 * Describes a stored alert: title, owner, protection and disabled flags, a query built from a
 * signal, data source, joins, filter, grouping, time grouping, columns and having clause, and the
 * suppression time, notification level, properties and channels, plus its activity.
 */
using System;
using System.Collections.Generic;
using Seq.Api.Model.LogEvents;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;

namespace Seq.Api.Model.Alerting {
    public class AlertEntity : Entity {
        public string Title { get; set; }

        public string Description { get; set; }

        public string OwnerId { get; set; }

        public bool IsProtected { get; set; }

        public bool IsDisabled { get; set; }

        public SignalExpressionPart SignalExpression { get; set; }

        public DataSource DataSource { get; set; }

        public List<JoinPart> Joins { get; set; }

        /// <summary>
        /// Where and Having hold query text, unlike the structured GroupBy and Select lists.
        /// </summary>
        public string Where { get; set; }

        public List<GroupingColumnPart> GroupBy { get; set; }

        public TimeSpan TimeGrouping { get; set; }

        public List<ColumnPart> Select { get; set; }

        public string Having { get; set; }

        public TimeSpan SuppressionTime { get; set; }

        public LogEventLevel NotificationLevel { get; set; }

        public List<EventPropertyPart> NotificationProperties { get; set; }

        public List<NotificationChannelPart> NotificationChannels { get; set; }

        /// <summary>
        /// The same activity shape that AlertStateEntity carries.
        /// </summary>
        public AlertActivityPart Activity { get; set; }
    }
}
