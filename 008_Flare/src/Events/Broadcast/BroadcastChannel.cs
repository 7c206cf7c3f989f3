using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Flare.Diagnostics.Reporting;
using Flare.Events;
using Serilog;

namespace Flare.Broadcast
{
    /// <summary>
    /// Fans each queued batch out to every subscription on one background worker. Send only
    /// enqueues, so callers never wait for subscribers.
    /// </summary>
    public sealed class BroadcastChannel : IDisposable, IDiagnosticReporter
    {
        public int Order => 62;

        volatile bool _stopping, _stopped;
        
        readonly ILogger _log = Log.ForContext<BroadcastChannel>();
        readonly Thread _worker;
        readonly ConcurrentQueue<StructuredEvent[]> _input = new();
        readonly ConcurrentDictionary<ChannelSubscription, int> _subscriptions = new();

        public BroadcastChannel()
        {
            // A background thread, so a worker that fails to stop does not keep the process alive.
            _worker = new Thread(Run) {IsBackground = true, Name = "Broadcast Channel"};
        }

        public void Start()
        {
            _log.Debug($@"Starting broadcast channel");
            _worker.Start();
        }

        void Run()
        {
            try
            {
                while (!_stopping)
                {
                    // Sleeps only when the queue is empty; a backlog is drained without pause.
                    if (!TryDispatch())
                        Thread.Sleep(1000);
                }

                // Write out any remaining batches
                // Attempt to flush the buffer in case of shutdown. Unlike the ingest channel, use a hard
                // but small limit since subscriptions will simply retry and the work performed here is no-longer
                // at the client's request and should just be...wrapped up eventually.

                int allowableFlush = _input.Count;
                
                _log.Debug("Shutting down broadcast channel with {AllowableFlush} flushable event batches (+15 tolerance)", allowableFlush);
                // Dispatches at most the queued count plus 15 batches: with 10 queued, up to 25.
                // Stops early once the queue is empty.
                for (; allowableFlush > -15; allowableFlush--)
                {
                    if (!TryDispatch())
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error in broadcast channel");
            }
            
            // Also set after a failure, so Stop and Report treat the worker as finished.
            _stopped = true;
        }

        bool TryDispatch()
        {
            if (!_input.TryDequeue(out StructuredEvent[]? batch))
                return false;
            
            // This model works because the channel input event arrays are never modified.
            // Therefore, making them available to broadcast channel clients is no more expensive than
            // referencing the array itself.

            foreach (ChannelSubscription sub in _subscriptions.Keys)
            {
                // Every subscription receives every event, and each one trims its own queue to its
                // capacity.
                for (int i = 0; i < batch.Length; i++)
                {
                    StructuredEvent evt = batch[i];
                    sub.Send(evt);
                }
            }

            return true;
        }

        /// <summary>
        /// The array is queued by reference, so callers must not change it afterwards.
        /// </summary>
        public void Send(StructuredEvent[] events)
        {
            if (events is null)
                throw new ArgumentNullException(nameof(events));

            _input.Enqueue(events);
        }

        public ChannelSubscription Subscribe(string tag, int capacity)
        {
            // The removal delegate refers to the subscription, which does not exist until it is
            // constructed, hence the late assignment.
            Action remove = null!;
            ChannelSubscription channel = new(tag, () => remove(), capacity);
            remove = () =>
            {
                _subscriptions.TryRemove(channel, out _);
            };

            // Only the keys are read here; the update path keeps an existing entry.
            _subscriptions.AddOrUpdate(channel, _ => 0, (_, i) => i);
            return channel;
        }

        public void Stop()
        {
            if (_stopped)
                return;

            _log.Information($@"Stopping broadcast channel");

            _stopping = true;
            // The 25 second wait covers the shutdown flush. _stopped also counts if the worker
            // finished just as the wait timed out.
            if (_worker.Join(25000) || _stopped)
            {
                _log.Debug("Broadcast channel stopped");
                return;
            }

            _log.Error("Could not stop the broadcast channel in the allocated time; no thread termination available");
        }

        public void Dispose() => Stop();

        public void Report(DiagnosticReport report)
        {
            using DiagnosticDataSection section = report.BeginDataSection("Broadcast Channel (App/WebSocket Outputs)");

            BroadcastChannelMetrics metrics = GetMetrics();

            section.WriteData("Status", _stopped ? "Stopped" : _stopping ? "Stopping" : "Running");
            section.WriteData("Broadcast Queue Count", metrics.BroadcastQueueCount);
            section.WriteData("Subscription Queues Aggregate Count", metrics.SubscriptionQueuesAggregateCount);
            section.WriteData("Subscription Count", metrics.SubscriptionCount);
        }

        /// <summary>
        /// Summed as long so that many large subscription queues do not overflow int.
        /// </summary>
        public BroadcastChannelMetrics GetMetrics() => new(
            _input.Count, 
            _subscriptions.Keys.Sum(k => (long)k.Count), 
            _subscriptions.Count);
    }

    public class BroadcastChannelMetrics
    {
        /// <summary>
        /// A count of event batches that are ready to process in this channel
        /// </summary>
        public int BroadcastQueueCount { get; }
        
        /// <summary>
        /// The sum of all unfulfilled event counts for all subscriptions publishing to this channel
        /// </summary>
        public long SubscriptionQueuesAggregateCount { get; }
        
        /// <summary>
        /// A count of all subscriptions currently in use
        /// </summary>
        public int SubscriptionCount { get; }
        
        public BroadcastChannelMetrics(int broadcastQueueCount,
            long subscriptionQueuesAggregateCount,
            int subscriptionCount)
        {
            BroadcastQueueCount = broadcastQueueCount;
            SubscriptionQueuesAggregateCount = subscriptionQueuesAggregateCount;
            SubscriptionCount = subscriptionCount;
        }
    }
}
