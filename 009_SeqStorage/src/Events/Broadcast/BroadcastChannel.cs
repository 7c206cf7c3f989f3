using System;
using System.Collections.Concurrent;
using System.Threading;
using Seq.Storage.Structured;
using Serilog;

namespace Seq.Storage.Events.Broadcast
{
    /// <summary>
    /// A non-persistent broadcast channel that pipes live events to subscribers in real-time.
    /// </summary>
    public class BroadcastChannel : IDisposable
    {
        /// <summary>
        /// Producers only enqueue. A single worker thread dequeues and fans the batches out to
        /// subscribers.
        /// </summary>
        readonly ConcurrentQueue<StructuredEvent[]> _input = new ConcurrentQueue<StructuredEvent[]>();
        readonly ConcurrentDictionary<ChannelSubscription, int> _subscriptions = new ConcurrentDictionary<ChannelSubscription, int>();
        readonly ILogger _log = Log.ForContext<BroadcastChannel>();

        readonly Thread _worker;
        volatile bool _stopping, _stopped;

        /// <summary>
        /// Construct a broadcast channel.
        /// </summary>
        public BroadcastChannel()
        {
            _worker = new Thread(Run) { IsBackground = true };
        }

        /// <summary>
        /// Begin processing events.
        /// </summary>
        public void Start()
        {
            _log.Debug("Starting broadcast channel");
            _worker.Start();
        }

        void Run()
        {
            try
            {
                // _stopping is volatile, so the worker sees Stop's write without taking a lock.
                while (!_stopping)
                {
                    // An empty queue means waiting up to a second, so live delivery can lag by
                    // about that long.
                    if (!TryDispatch())
                        Thread.Sleep(1000);
                }

                // _stopping is true now; attempt to flush any remaining, up to a threshold after which
                // we just give up trying for speedy shutdown.

                var allowableFlush = _input.Count;
                _log.Debug("Shutting down broadcast channel with {AllowableFlush} flushable event batches (+15 tolerance)", allowableFlush);

                // Allows the number of batches queued at shutdown plus 15 more. For example, 3
                // queued allows up to 18 dispatches, which covers batches still arriving while
                // stopping.
                while (allowableFlush > -15 && TryDispatch())
                    --allowableFlush;

            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error in broadcast channel");
            }
            _stopped = true;
        }

        bool TryDispatch()
        {
            StructuredEvent[] next;
            if (_input.TryDequeue(out next))
            {
                // Send never blocks, because ChannelSubscription trims its own queue, so one slow
                // subscriber cannot stall the others.
                foreach (var subscription in _subscriptions.Keys)
                    foreach (var evt in next)
                        subscription.Send(evt);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Send an array of events to the channel.
        /// </summary>
        /// <param name="events">A group of events of sufficient size that amortization of processing costs makes sense.</param>
        public void Send(StructuredEvent[] events)
        {
            if (events == null) throw new ArgumentNullException("events");
            _input.Enqueue(events);
        }

        /// <summary>
        /// Subscribe to the broadcast channel.
        /// </summary>
        /// <param name="tag">A short type code for the subscription.</param>
        /// <returns>A subscription object.</returns>
        public ChannelSubscription Subscribe(string tag, int capacity)
        {
            // remove is assigned after the subscription is built because the lambda needs the
            // subscription itself; Dispose calls it only after the assignment.
            Action remove = null;
            var channel = new ChannelSubscription(tag, () => remove(), capacity);
            // ReSharper disable once AccessToModifiedClosure
            remove = () =>
            {
                int i;
                _subscriptions.TryRemove(channel, out i);
            };

            _subscriptions.AddOrUpdate(channel, 0, (c, i) => i);
            return channel;
        }

        /// <summary>
        /// Shut down the event channel.
        /// </summary>
        public void Stop()
        {
            if (_stopped)
                return;

            _log.Information("Stopping broadcast channel");

            _stopping = true;

            // _stopped is checked as well, in case the thread finished just as Join timed out.
            if (_worker.Join(TimeSpan.FromSeconds(25)) || _stopped)
                _log.Debug("Broadcast channel stopped");
            else
            {
                _log.Warning("Could not stop broadcast channel in allocated time, terminating...");

                try
                {
                    _worker.Abort();
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch { }
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
