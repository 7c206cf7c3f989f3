/*
 * Queues arrays of events for writing to a store. When one queued write is executed, it folds in
 * other pending writes so that they all commit in one transaction. A single lock guards three sets
 * of writes: pending ones (_queue), those folded into the batch currently being written
 * (_coalescedIn), and those whose folded batch failed and must be written alone (_attempted). A
 * write folded into a successful batch is in none of these sets, so its own later Execute returns
 * without writing and Cancel reports false.
 */
using Flare.Events;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Flare.Storage.Native
{
    using Store = Flare.Native.Store;

    // Preconditions:
    //   1. There will be only a small number of queued events.
    class WriteQueue
    {
        readonly int _batchSizeLimit;

        readonly object _sync = new object();

        readonly HashSet<QueuedWrite> _queue = new HashSet<QueuedWrite>();
        readonly List<QueuedWrite> _coalescedIn = new List<QueuedWrite>();

        /// <summary>
        /// Writes whose coalesced batch failed. Their own Execute call writes them without
        /// coalescing, and Cancel can still withdraw them.
        /// </summary>
        readonly HashSet<QueuedWrite> _attempted = new HashSet<QueuedWrite>();

        public WriteQueue(int batchSizeLimit)
        {
            _batchSizeLimit = batchSizeLimit;
        }

        public QueuedWrite Add(StructuredEvent[] events)
        {
            var result = new QueuedWrite(events);
            lock (_sync)
            {
                _queue.Add(result);
            }
            return result;
        }

        public void Execute(QueuedWrite write, Store store)
        {
            List<StructuredEvent> events;
            var wasCoalesced = false;
            lock (_sync)
            {
                // Only one coalesced batch may be in flight, because _coalescedIn holds the
                // members of that single batch until it succeeds or fails.
                if (_coalescedIn.Count != 0)
                {
                    throw new InvalidOperationException("Coalesced write queue is already non-empty.");
                }

                var isRemovable = true;
                if (!_queue.Remove(write))
                {
                    // It _might_ be in the attempted set.
                    // (if it got attempted and it failed)
                    if (!_attempted.Remove(write))
                    {
                        // It got cancelled, never mind!
                        return;
                    }
                    isRemovable = false;
                }

                events = new List<StructuredEvent>(write.Events.Length);
                events.AddRange(write.Events);

                if (isRemovable)
                {
                    foreach (var queuedWrite in _queue)
                    {
                        if (events.Count >= _batchSizeLimit)
                        {
                            break;
                        }

                        // Stops at the first pending write, in HashSet enumeration order, that
                        // would bring the total to or past the limit. Example with a limit of 100:
                        // 40 plus 30 gives 70, so that write is added; adding 35 would make 105,
                        // so coalescing ends.
                        if (events.Count + queuedWrite.Events.Length >= _batchSizeLimit)
                        {
                            break;
                        }

                        wasCoalesced = true;
                        events.AddRange(queuedWrite.Events);
                        _coalescedIn.Add(queuedWrite);
                    }

                    foreach (var alsoWritten in _coalescedIn)
                    {
                        // Removed after enumeration, because changing _queue inside its foreach
                        // would invalidate the enumerator.
                        _queue.Remove(alsoWritten);
                    }
                }
            }

            try
            {
                ExecuteBatch(events, store);

                // All write operations were successful.
                if (wasCoalesced)
                {
                    // Clearing marks the folded writes as done, so their own Execute and Cancel
                    // calls now find them nowhere.
                    lock (_sync)
                    {
                        _coalescedIn.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                if (!wasCoalesced)
                {
                    // A lone write's failure goes to the caller, since there is nothing smaller to
                    // retry.
                    throw;
                }

                // Something went wrong with this attempt to write our coalesced batch, but it isn't necessarily
                // the case that any of the individual writes will hit the same error. Try again, but don't
                // try to coalesce.

                Log.Warning(ex, "A coalesced write failed; re-trying the individual write");

                lock (_sync)
                {
                    // Any writes that were coalesce-in get added to attempted:
                    foreach (var alsoWritten in _coalescedIn)
                    {
                        _attempted.Add(alsoWritten);
                    }
                    _coalescedIn.Clear();
                }

                // Only the caller's write is retried here, and any exception it throws propagates.
                // The folded writes wait in _attempted for their own Execute calls.
                ExecuteBatch(write.Events, store);
            }
        }

        static void ExecuteBatch(IEnumerable<StructuredEvent> batch, Store store)
        {
            // All events share one writer and one Commit, and a null event throws before Commit is
            // reached.
            using (var writer = store.BeginWrite())
            {
                foreach (var evt in batch)
                {
                    if (evt == null)
                    {
                        throw new ArgumentException("Events array may not contain null.");
                    }

                    var document = Formatting.DocumentFormat.EventToClefMinus(evt);
                    var key = FlareConvert.ToKey(evt.UtcTimestamp, evt.ArrivalOrder);
                    writer.Put(key, document);
                }
                writer.Commit();
            }
        }

        /// <summary>
        /// Returns true if the write was withdrawn before being written. While the write sits in an
        /// in-flight coalesced batch, the loop yields and retries. It ends when that batch either
        /// succeeds, giving false, or fails, which moves the write to _attempted so it is withdrawn
        /// and true is returned.
        /// </summary>
        public bool Cancel(QueuedWrite write)
        {
            while (true)
            {
                lock (_sync)
                {
                    if (_queue.Remove(write))
                    {
                        return true;
                    }

                    if (_attempted.Remove(write))
                    {
                        return true;
                    }

                    if (!_coalescedIn.Contains(write))
                    {
                        return false;
                    }
                }

                Thread.Yield();
            }
        }
    }
}
