/*
 * Buffers events for one consumer of a BroadcastChannel. The channel thread calls Send, which
 * keeps only events whose schema flags are all in this subscription's Schema and adds them to a
 * BlockingCollection. Consumers take events with TryReceive, with or without a timeout. When the
 * buffer exceeds capacity, the oldest events are removed until it fits, drops are counted per Tag,
 * and an error is logged at most once per day. Dispose runs the removal callback that the channel
 * supplied.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Serilog;

namespace Seq.Engine.Broadcast;

public sealed class ChannelSubscription : IDisposable
{
    static readonly long ErrorSuppressionTimeTicks = TimeSpan.FromDays(1).Ticks;

    readonly BlockingCollection<FlatEvent> _events = new();
    readonly Action _remove;
    readonly int _capacity;
    /// <summary>
    /// This holds UTC ticks; it starts at 0, so the first overflow always logs.
    /// </summary>
    long _errorsSuppressedUntilTicks;

    public ChannelSubscription(StorageSchema schema, string tag,
        Action remove, int capacity)
    {
        Tag = tag ?? throw new ArgumentNullException(nameof(tag));
        Schema = schema;
        _remove = remove ?? throw new ArgumentNullException(nameof(remove));
        _capacity = capacity;
    }

    public StorageSchema Schema { get; }

    public string Tag { get; }

    public int Count => _events.Count;

    public void Dispose() => _remove();

    public bool TryReceive(out FlatEvent read, int millisecondsTimeout) =>
        _events.TryTake(out read, millisecondsTimeout);

    public bool TryReceive(out FlatEvent read) =>
        _events.TryTake(out read);

    public void Send(FlatEvent evt, StorageSchema schema)
    {
        // Example: a subscription with Schema All (3) accepts Stream (1), since 3 & 1 = 1, but a
        // Stream subscription rejects Series, since 1 & 2 = 0. An event schema of None passes
        // every subscription.
        if ((Schema & schema) != schema)
            return;

        _events.Add(evt);

        // The default BlockingCollection is first-in first-out, so the oldest events go first.
        // With a capacity of 100 and a count of 101, one event is removed.
        while (_events.Count > _capacity)
        {
            if (BeginErrorSuppressionWindow(out var suppressedUntil))
            {
                Log.ForContext<ChannelSubscription>().Error(
                    "Capacity of {Capacity} events exceeded by channel #{Tag}; dropping buffered contents; suppressing further errors until {WindowEnd}",
                    _capacity, Tag, suppressedUntil);
            }

            // The take can fail if a consumer emptied the buffer meanwhile, and then no drop is
            // counted.
            if (_events.TryTake(out _))
                EngineMetrics.BroadcastDroppedEvents.Increment(new(Tag));
        }
    }

    bool BeginErrorSuppressionWindow(out DateTime suppressedUntil)
    {
        var nowTicks = DateTime.UtcNow.Ticks;
        var readOldTicks = Interlocked.Read(in _errorsSuppressedUntilTicks);
        // Only the thread whose compare-exchange still finds the value it read moves the window
        // forward, so concurrent overflows log once.
        if (nowTicks >= readOldTicks &&
            Interlocked.CompareExchange(ref _errorsSuppressedUntilTicks, nowTicks + ErrorSuppressionTimeTicks,
                readOldTicks) == readOldTicks)
        {
            // We won the race to end the suppression window
            suppressedUntil = new(nowTicks + ErrorSuppressionTimeTicks, DateTimeKind.Utc);
            return true;
        }

        suppressedUntil = default;
        return false;
    }

    public override string ToString() => Tag;
}
