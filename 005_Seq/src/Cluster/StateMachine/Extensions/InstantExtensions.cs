using Seq.Engine.Time;

namespace Seq.Cluster.StateMachine.Extensions;

static class InstantExtensions
{
    /// <summary>
    /// Both instants must come from the same clock.
    /// </summary>
    public static bool IsAtOrAfter(this Instant instant, Instant other) => instant.Subtract(other) >= TimeSpan.Zero;
}
