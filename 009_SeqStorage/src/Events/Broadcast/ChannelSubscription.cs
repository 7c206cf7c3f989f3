/*
 * Buffers events for a single subscriber in a blocking collection. Send adds an event and then
 * drops the oldest ones until the count is back within capacity. Consumers take events with
 * TryReceive, with or without a timeout. Dispose runs the remove callback it was given, which
 * detaches it from its source. Overflow is logged at most once per day per subscription, using a
 * lock-free compare-and-swap on a tick timestamp.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Seq.Storage.Structured;
using Serilog;

namespace Seq.Storage.Events.Broadcast
{
    public class ChannelSubscription : IDisposable
    {
        /// <summary>
        /// A day's worth of ticks; after one capacity error is logged, further capacity errors are
        /// not logged for this long.
        /// </summary>
        static readonly long ErrorSuppressionTimeTicks = TimeSpan.FromDays(1).Ticks;

        readonly System.Action _remove;
        readonly int _capacity;
        /// <summary>
        /// Unbounded. The capacity limit is kept by trimming in Send, not by blocking Add.
        /// </summary>
        readonly BlockingCollection<StructuredEvent> _events = new BlockingCollection<StructuredEvent>();

        /// <summary>
        /// UTC ticks before which overflow errors stay silent. Zero at first, so the first overflow
        /// always logs.
        /// </summary>
        long _errorsSuppressedUntilTicks;

        public ChannelSubscription(string tag, System.Action remove, int capacity)
        {
            if (tag == null) throw new ArgumentNullException("tag");
            if (remove == null) throw new ArgumentNullException("remove");

            Tag = tag;
            _remove = remove;
            _capacity = capacity;
        }

        public string Tag { get; }

        public void Dispose()
        {
            _remove();
        }

        public bool TryReceive(out StructuredEvent read, int millisecondsTimeout)
        {
            return _events.TryTake(out read, millisecondsTimeout);
        }

        public bool TryReceive(out StructuredEvent read)
        {
            return _events.TryTake(out read);
        }

        public void Send(StructuredEvent evt)
        {
            _events.Add(evt);

            // Keep the queue within a sensible range.  Dropping the oldest messages turns out to be
            // a good strategy as it provides the most current data to the client.

            while (_events.Count > _capacity)
            {
                DateTime suppressedUntil;
                if (BeginErrorSuppressionWindow(out suppressedUntil))
                    Log.ForContext<ChannelSubscription>().Error("Capacity of {Capacity} events exceeded by channel #{Tag}; dropping buffered contents; supressing further errors until {WindowEnd}", _capacity, Tag, suppressedUntil);

                StructuredEvent _;
                // Default BlockingCollection is FIFO, so this removes the oldest buffered event
                // and keeps the newest.
                _events.TryTake(out _);
            }
        }

        bool BeginErrorSuppressionWindow(out DateTime suppressedUntil)
        {
            var now = DateTime.UtcNow.Ticks;
            var until = Interlocked.Read(ref _errorsSuppressedUntilTicks);
            // The compare-and-swap lets only the thread that sees the old deadline claim the next
            // window. A racing thread gets false and does not log.
            if (now >= until && Interlocked.CompareExchange(ref _errorsSuppressedUntilTicks, 
                now + ErrorSuppressionTimeTicks, until) == until)
            {
                suppressedUntil = new DateTime(now + ErrorSuppressionTimeTicks, DateTimeKind.Utc);
                return true;
            }
            suppressedUntil = default(DateTime);
            return false;
        }

        public override string ToString()
        {
            return Tag;
        }
    }
}
