/*
 * Bridges a MeterListener to recorders. For each supported numeric type, a callback widens the
 * measurement to long or double and passes it, with its tags, to the MeasurementRecorder given as
 * instrument state. The listener is returned without being started.
 */
using System.Diagnostics.Metrics;

namespace Seq.Engine.Diagnostics.Metrics.Interop;

public abstract class MeasurementRecorder
{
    public abstract void Record(long measurement, ReadOnlySpan<KeyValuePair<string, object?>> tags);
    public abstract void Record(double measurement, ReadOnlySpan<KeyValuePair<string, object?>> tags);

    public static MeterListener CreateListener()
    {
        var listener = new MeterListener();
        // The state cast means instruments must be enabled with a MeasurementRecorder as state;
        // any other state throws InvalidCastException, and null state throws
        // NullReferenceException.
        listener.SetMeasurementEventCallback<byte>((_, m, tags, state)     => ((MeasurementRecorder)state!).Record((long)m, tags));
        listener.SetMeasurementEventCallback<short>((_, m, tags, state)    => ((MeasurementRecorder)state!).Record((long)m, tags));
        listener.SetMeasurementEventCallback<int>((_, m, tags, state)      => ((MeasurementRecorder)state!).Record((long)m, tags));
        listener.SetMeasurementEventCallback<long>((_, m, tags, state)     => ((MeasurementRecorder)state!).Record(m, tags));
        listener.SetMeasurementEventCallback<float>((_, m, tags, state)    => ((MeasurementRecorder)state!).Record((double)m, tags));
        listener.SetMeasurementEventCallback<double>((_, m, tags, state)   => ((MeasurementRecorder)state!).Record(m, tags));
        listener.SetMeasurementEventCallback<decimal>((_, m, tags, state)  => ((MeasurementRecorder)state!).Record((double)m, tags));

        return listener;
    }
}
