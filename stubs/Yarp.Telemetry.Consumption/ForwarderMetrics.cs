// Stand-in for the YARP telemetry consumption package (not served here): the forwarder's request
// counts at one moment, and the interface through which a consumer receives them. Only the members
// that the program calls.
namespace Yarp.Telemetry.Consumption;

public sealed class ForwarderMetrics
{
    public long RequestsStarted { get; init; }

    public long RequestsFailed { get; init; }

    public long CurrentRequests { get; init; }
}

public interface IMetricsConsumer<in TMetrics>
{
    void OnMetrics(TMetrics previous, TMetrics current);
}
