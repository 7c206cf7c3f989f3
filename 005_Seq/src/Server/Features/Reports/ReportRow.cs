/*
 * Holds one report result: the event's id, timestamp, type hash and rendered message, plus a map
 * from requested column name to value. The constructor keeps the given dictionary reference rather
 * than a copy.
 */
using System;
using System.Collections.Generic;

namespace Seq.Server.Features.Reports
{
    public class ReportRow
    {
        readonly Guid _eventId;
        readonly DateTimeOffset _timestamp;
        readonly uint _eventType;
        readonly string _renderedMessage;
        readonly IDictionary<string, object> _values;

        public ReportRow(Guid eventId, DateTimeOffset timestamp, uint eventType, string renderedMessage, IDictionary<string, object> values)
        {
            _eventId = eventId;
            _timestamp = timestamp;
            _eventType = eventType;
            _renderedMessage = renderedMessage;
            _values = values;
        }
        public Guid EventId => _eventId;
        public DateTimeOffset Timestamp => _timestamp;
        public uint EventType => _eventType;
        public string RenderedMessage => _renderedMessage;
        /// <summary>
        /// ReportRenderer fills this only with non-null values, so an absent key means the event
        /// lacked that column.
        /// </summary>
        public IDictionary<string, object> Values => _values;
    }
}
