/*
 * Read-only snapshot of a broadcast channel's state, queue counts and subscription count, all
 * fixed at construction.
 */
namespace Seq.Engine.Broadcast;

public class BroadcastChannelMetrics(
    BroadcastChannelState broadcastChannelState,
    int broadcastQueueCount,
    long subscriptionQueuesAggregateCount,
    int subscriptionCount)
{
    public BroadcastChannelState State { get; } = broadcastChannelState;
    
    public int BroadcastQueueCount { get; } = broadcastQueueCount;
    
    /// <summary>
    /// Aggregate over all subscription queues, typed long unlike the other counts.
    /// </summary>
    public long SubscriptionQueuesAggregateCount { get; } = subscriptionQueuesAggregateCount;
    
    public int SubscriptionCount { get; } = subscriptionCount;
}
