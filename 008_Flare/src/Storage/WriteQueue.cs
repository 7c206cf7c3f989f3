/*
 * Writes queued batches of events to a store and merges other pending writes into the same
 * transaction when there is room. Callers Add events to get a handle, then Execute it; Execute may
 * find the handle already written in another caller's batch and return at once. Three collections
 * under one lock track pending writes, writes merged into the batch in flight, and writes whose
 * merged batch failed and must be retried alone. Cancel checks the same collections and waits
 * while its write is in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Flare.Diagnostics.Counters;
using Flare.Events;
using Flare.Native;
using Flare.Storage.Formatting;
using Serilog;

namespace Flare.Storage;

using Store = Flare.Native.Store;

class WriteQueue
{
    readonly int _batchSizeLimit;
    readonly RateCounter _writeTimeCounter;
    readonly object _sync = new object();
    readonly HashSet<QueuedWrite> _queue = new HashSet<QueuedWrite>();
    readonly List<QueuedWrite> _coalescedIn = new List<QueuedWrite>();
    readonly HashSet<QueuedWrite> _attempted = new HashSet<QueuedWrite>();

    public WriteQueue(int batchSizeLimit, RateCounter writeTimeCounter)
    {
        _batchSizeLimit = batchSizeLimit;
        _writeTimeCounter = writeTimeCounter;
    }

    public QueuedWrite Add(StructuredEvent[] events)
    {
        var write = new QueuedWrite(events);
        lock (_sync)
        {
            _queue.Add(write);
        }
        return write;
    }

    public void Execute(QueuedWrite write, Store store)
    {
        List<StructuredEvent> batch;
        var isCoalesced = false;

        lock (_sync)
        {
            // Only one merged batch may be in flight at a time, because a single list tracks it.
            if (_coalescedIn.Count != 0)
                throw new InvalidOperationException("Coalesced write queue is already non-empty.");

            var await = true;
            // A write missing from the queue was either written by someone else's batch or
            // cancelled, unless it is waiting for a solo retry after a failed merged batch.
            if (!_queue.Remove(write))
            {
                if(!_attempted.Remove(write))
                    return;
                // A retried write runs alone so that a failure in other writes cannot fail it
                // again.
                await = false;
            }

            batch = new List<StructuredEvent>(write.Events.Length);
            batch.AddRange(write.Events);

            if (await)
            {
                foreach (var enqueuedWrite in _queue)
                {
                    if (batch.Count >= _batchSizeLimit)
                        break;

                    // The merged batch stays strictly under the limit, and merging stops at the
                    // first write that does not fit. With limit 100 and 60 own events, a 40-event
                    // write stops the merge because 100 >= 100.
                    if (batch.Count + enqueuedWrite.Events.Length >= _batchSizeLimit)
                        break;

                    isCoalesced = true;

                    batch.AddRange(enqueuedWrite.Events);
                    _coalescedIn.Add(enqueuedWrite);
                }

                // Removal is deferred until after the loop because the queue cannot be changed
                // while it is being enumerated.
                foreach (var coalesced in _coalescedIn)
                {
                    _queue.Remove(coalesced);
                }
            }
        }

        try
        {
            ExecuteBatch(batch, store);
            if (!isCoalesced)
                return;
            lock (_sync)
            {
                _coalescedIn.Clear();
            }
        }
        catch (Exception ex)
        {
            // An unmerged failure belongs only to this caller, so it propagates.
            if (!isCoalesced)
                throw;

            Log.Warning(ex, "A coalesced write failed; re-trying the individual write");
            lock (_sync)
            {
                foreach (var coalesced in _coalescedIn)
                {
                    // Each merged write goes back to its own Execute for a solo attempt, so one
                    // bad write does not fail the others.
                    _attempted.Add(coalesced);
                }
                _coalescedIn.Clear();
            }

            // An exception from this solo attempt propagates to the caller.
            ExecuteBatch(write.Events, store);
        }
    }

    void ExecuteBatch(IEnumerable<StructuredEvent> batch, Store store)
    {
        var start = Stopwatch.GetTimestamp();

        using (var writer = store.BeginWrite())
        {
            foreach (var e in batch)
            {
                if (e == null)
                    throw new ArgumentException("Events array may not contain null.");

                var bytes = DocumentFormat.EventToClefMinus(e);
                var key = FlareConvert.ToKey(e.UtcTimestamp, e.ArrivalOrder);
                writer.Put(key, bytes);
            }

            writer.Commit();
            var end = Stopwatch.GetTimestamp();
            // Elapsed ticks are converted to whole milliseconds, truncating. At 10,000,000 ticks
            // per second, 25,000 ticks is recorded as 2.
            _writeTimeCounter.Measure((end - start) * 1000 / Stopwatch.Frequency);
        }
    }

    public bool Cancel(QueuedWrite write)
    {
        while (true)
        {
            lock (_sync)
            {
                // A write still in the queue is removed before anyone runs it, so cancelling
                // succeeds.
                if (_queue.Remove(write))
                    return true;
                if (!_coalescedIn.Contains(write))
                    return false;
                if (_attempted.Remove(write))
                    return true;
            }

            // While the write sits in a merged batch in flight, the outcome is not yet known, so
            // the thread yields and checks again.
            Thread.Yield();
        }
    }
}
