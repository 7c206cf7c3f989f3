/*
 * A bounded in-memory queue of events for one consumer: the producer calls Send, the consumer
 * drains with TryReceive, and Dispose runs the removal callback given at construction. When Send
 * pushes the count past the capacity, the oldest buffered events are dropped, and at most one
 * error is logged per day-long window.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Flare.Events;
using Serilog;

namespace Flare.Broadcast
{
    public class ChannelSubscription : IDisposable
    {
        /// <summary>
        /// Length of the window after a logged overflow during which later overflows drop events
        /// without logging.
        /// </summary>
        static readonly long ErrorSuppressionTimeTicks = TimeSpan.FromDays(1).Ticks;

        readonly Action _remove;
        readonly int _capacity; // Maximum events to hold in this subscription in memory before dumping
        /// <summary>
        /// Starts at zero ticks, so the first overflow always logs; each logged overflow moves it
        /// one day ahead.
        /// </summary>
        long _errorsSuppressedUntilTicks;
        readonly BlockingCollection<StructuredEvent> _events = new();

        public ChannelSubscription(string tag, Action remove, int capacity)
        {
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            _remove = remove ?? throw new ArgumentNullException(nameof(remove));
            _capacity = capacity;
        }

        public string Tag { get; }

        public int Count => _events.Count;

        /// <summary>
        /// Runs the removal callback given by the creator; the buffered events are not cleared.
        /// </summary>
        public void Dispose() => _remove();

        public bool TryReceive(out StructuredEvent read, int millisecondsTimeout) => _events.TryTake(out read, millisecondsTimeout);

        public bool TryReceive(out StructuredEvent read) => _events.TryTake(out read);

        /// <summary>
        /// Adds first and trims after, so the newest event is always kept. With capacity 3 and
        /// three buffered events, a fourth Send makes the count 4, removes the oldest, and leaves
        /// the three newest.
        /// </summary>
        public void Send(StructuredEvent evt)
        {
            _events.Add(evt); 

            // Discard backpressured events; the data has already gone to the rest of the system

            while (_events.Count > _capacity)
            {
                if (BeginErrorSuppressionWindow(out DateTime suppressedTo))
                {
                    Log.ForContext<ChannelSubscription>()
                       .Error("Capacity of {Capacity} events exceeded by channel #{Tag}; dropping buffered contents; " +
                              "supressing further errors until {WindowEnd}",
                              _capacity, Tag, suppressedTo);
                }

                _events.TryTake(out _);
            }
        }

        bool BeginErrorSuppressionWindow(out DateTime suppressedUntil)
        {
            long utcTicks = DateTime.UtcNow.Ticks;
            long suppressedTicks = Interlocked.Read(ref _errorsSuppressedUntilTicks);

            // The compare-exchange lets only one of several racing senders move the window forward
            // and log; the others see a changed value and stay silent.
            if (utcTicks >= suppressedTicks &&
                Interlocked.CompareExchange(ref _errorsSuppressedUntilTicks, utcTicks + ErrorSuppressionTimeTicks, suppressedTicks) == suppressedTicks)
            {
                suppressedUntil = new DateTime(utcTicks + ErrorSuppressionTimeTicks, DateTimeKind.Utc);
                return true;
            }

            suppressedUntil = default;
            return false;
        }

        public override string ToString() => Tag;
    }
}
