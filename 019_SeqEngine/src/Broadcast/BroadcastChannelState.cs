/*
 * Lifecycle states a broadcast channel reports; Running, being 0, is the default value.
 */
namespace Seq.Engine.Broadcast;

public enum BroadcastChannelState
{
    Running,
    Stopping,
    Stopped
}
