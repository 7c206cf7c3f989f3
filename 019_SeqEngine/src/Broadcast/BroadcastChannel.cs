/*
 * Fans batches of events out to every current subscription on one background thread. Producers
 * call Send to queue a batch. The worker started by Activate takes one batch at a time and hands
 * each event to each subscription, sleeping a second whenever the queue is empty. Subscribe
 * registers a ChannelSubscription whose Dispose removes it again. Activate, Deactivate and Dispose
 * share _sync and a state guard, so Activate must come before Deactivate. Deactivate sets the stop
 * flag, the worker drains a bounded number of remaining batches, and then it is joined.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Seq.Engine.Broadcast;

public sealed class BroadcastChannel : IActiveComponent, IDisposable
{
    /// <summary>
    /// Each element is the whole array from one Send call, and it is dispatched as a unit.
    /// </summary>
    readonly ConcurrentQueue<(FlatEvent, StorageSchema)[]> _input = new();
    /// <summary>
    /// Only the keys are read, so this works as a concurrent set of live subscriptions.
    /// </summary>
    readonly ConcurrentDictionary<ChannelSubscription, int> _subscriptions = new();
    readonly ILogger _log = Log.ForContext<BroadcastChannel>();
    readonly object _sync = new();
    readonly ActiveComponentStateGuard _guard = new("Broadcast Channel");

    Thread? _worker;
    /// <summary>
    /// The flag is volatile so the worker sees a stop request without taking _sync.
    /// </summary>
    volatile bool _stopping;

    public void Activate(CancellationToken cancellationToken = default)
    {
        _log.Debug("Starting broadcast channel");

        lock (_sync)
        {
            // This throws unless the guard is Uninitialized or Deactivated, so a second Activate
            // without a Deactivate fails before a second thread starts.
            _guard.OnActivating();
            _stopping = false;
            _worker = new Thread(Run)
            {
                IsBackground = true,
                Name = "Broadcast Channel"
            };
            // Activate blocks until Run signals that the thread is running, or throws after 5
            // seconds.
            using var startSignal = new ManualResetEvent(false);
            _worker.Start(startSignal);
            if (!startSignal.WaitOne(millisecondsTimeout: 5000))
                throw new InvalidOperationException("Broadcast channel worker failed to start within 5 seconds.");
            _guard.OnActivated();
        }
    }

    void Run(object? startSignal)
    {
        ((ManualResetEvent)startSignal!).Set();
        
        try
        {
            // The queue is polled, so a batch sent while the queue was empty can wait about a
            // second.
            while (!_stopping)
                if (!TryDispatch())
                    Thread.Sleep(1000);

            // Batches queued at stop time may be flushed, plus 15 more that arrive during the
            // drain; the drain ends early once the queue is empty.
            var allowableFlush = _input.Count;
            const int tolerance = 15;
            _log.Information("Shutting down broadcast channel with {AllowableFlush} flushable event batches (+{Tolerance} tolerance)",
                allowableFlush, tolerance);

            // Example: with 3 batches queued, allowableFlush runs from 3 down to -14, allowing at
            // most 18 dispatches.
            for (; allowableFlush > -tolerance; allowableFlush--)
                if (!TryDispatch())
                    break;
        }
        catch (Exception ex)
        {
            // The exception is logged, not rethrown, because an unhandled exception on a
            // background thread would end the process.
            _log.Error(ex, "Error in broadcast channel");
        }
    }

    bool TryDispatch()
    {
        if (!_input.TryDequeue(out var value))
            return false;

        EngineMetrics.BroadcastChannelInputQueueBatches.Decrement();

        // Keys returns a snapshot. A subscription added during dispatch misses this batch, and one
        // removed during it still receives it.
        foreach (var subscription in _subscriptions.Keys)
            foreach (var (evt, schema) in value)
                subscription.Send(evt, schema);
        return true;
    }

    /// <summary>
    /// Send neither blocks nor checks state, so batches sent while inactive stay queued until a
    /// worker runs.
    /// </summary>
    public void Send((FlatEvent, StorageSchema)[] events)
    {
        EngineMetrics.BroadcastChannelInputQueueBatches.Increment();
        _input.Enqueue(events);
    }

    public ChannelSubscription Subscribe(StorageSchema schema, string tag, int capacity)
    {
        // The lambda reads remove only when invoked, and by then the assignment below has run.
        Action remove = null!;
        var channel = new ChannelSubscription(schema, tag, () => remove(), capacity);
        remove = () =>
        {
            if (_subscriptions.TryRemove(channel, out _))
                EngineMetrics.BroadcastChannelSubscriptions.Decrement();
        };
        // A new key gets the value 0, and the update function keeps an existing value.
        _subscriptions.AddOrUpdate(channel, 0, (_, i) => i);

        EngineMetrics.BroadcastChannelSubscriptions.Increment();

        return channel;
    }

    /// <summary>
    /// The public path throws if the worker does not stop in time, while Dispose only logs.
    /// </summary>
    public void Deactivate(CancellationToken cancellationToken = default) =>
        Deactivate(disposing: false);

    void Deactivate(bool disposing)
    {
        _log.Information("Stopping broadcast channel");

        lock (_sync)
        {
            _guard.OnDeactivating();
            _stopping = true;
        }

        // OnDeactivating succeeds only from Activated, so _worker is set here; the wait of up to
        // 25 seconds includes drain time.
        if (!_worker!.Join(25 * 1000))
        {
            _log.Error("Could not stop the broadcast channel in the allocated time; no thread termination available on this platform");
            // During disposal the timeout is tolerated, and the state still moves to Deactivated.
            if (!disposing)
                throw new InvalidOperationException("Broadcast channel could not be stopped in the allocated time.");
        }

        _log.Debug("Broadcast channel stopped");
        lock (_sync)
        {
            _worker = null;
            _guard.OnDeactivated();
        }
    }

    public void Dispose()
    {
        // If the channel was never activated or is already deactivated, it is only marked
        // disposed; otherwise the worker is stopped first.
        lock (_sync) 
            if (_worker is null)
            {
                _guard.OnDisposed();
                return;
            }
        
        Deactivate(disposing: true);
        _guard.OnDisposed();
    }
}
