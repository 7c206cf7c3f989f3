/*
 * Runs compaction on raw event storage when a 29-hour interval has elapsed, with the first run due
 * one interval after construction. Callers poll CompactIfDue, which returns at once until the due
 * time passes.
 */
using System;
using System.Threading;
using Flare;
using Serilog;

namespace Seq.Server.Features.Retention
{
    class EventStoreCompactor
    {
        readonly Flare.Events.IRawStorage _eventStore;
        DateTime _nextCompactionDue;
        readonly ILogger _log = Log.ForContext<EventStoreCompactor>();

        readonly TimeSpan _compactionInterval = TimeSpan.FromHours(29);

        public EventStoreCompactor(Flare.Events.IRawStorage eventStore)
        {
            _eventStore = eventStore;
            _nextCompactionDue = DateTime.UtcNow.Add(_compactionInterval);
        }

        public void CompactIfDue(CancellationToken cancel)
        {
            if (DateTime.UtcNow < _nextCompactionDue)
            {
                _log.Debug("Checked compaction schedule, not due until {NextCompaction}", _nextCompactionDue);
                return;
            }

            // The schedule advances from the previous due time, not from now, and before Compact
            // runs. A throwing Compact has still moved the schedule on, and after a long gap in
            // polling the due time may stay in the past, so later polls compact again until it
            // catches up.
            _nextCompactionDue = _nextCompactionDue.Add(_compactionInterval);
            _eventStore.Compact(cancel);
        }
    }
}
