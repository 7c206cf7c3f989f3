using Seq.Engine.Diagnostics.EventSources.Shared;
using Seq.Engine.Diagnostics.Metrics;

namespace Seq.Engine.Diagnostics.Metrics.Interop;

public enum MeasurementAggregation
{
    Sum,
    LastValue,
    Distribution,
}
