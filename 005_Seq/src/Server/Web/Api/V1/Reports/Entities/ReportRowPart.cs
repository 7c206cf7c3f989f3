/*
 * Describes one event row of a report result: its identity, type, time, message and value map.
 */
using System;
using System.Collections.Generic;

namespace Seq.Server.Web.Api.V1.Reports.Entities
{
    [Obsolete("Use Signals")]
    public class ReportRowPart
    {
        public Guid EventId { get; set; }

        public uint EventType { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public string RenderedMessage { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null until assigned.
        /// </summary>
        public Dictionary<string, object> Values { get; set; }
    }
}
