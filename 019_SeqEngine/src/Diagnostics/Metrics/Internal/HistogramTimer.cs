/*
 * Measures one duration from construction and records it once into the histogram, under whatever
 * Attributes holds at that moment. Complete, Fail and Dispose all record, Discard stops without
 * recording, and whichever of these runs first decides the outcome; later calls have no effect.
 */
using System.Diagnostics;

namespace Seq.Engine.Diagnostics.Metrics.Internal;

public sealed class HistogramTimer<TAttributes> : IDisposable where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>
{
    private readonly Histogram<TAttributes> _histogram;
    private bool _completed;
    private readonly Stopwatch _sw = Stopwatch.StartNew();

    internal HistogramTimer(Histogram<TAttributes> histogram, TAttributes attributes)
    {
        _histogram = histogram;
        Attributes = attributes;
    }

    public TAttributes Attributes { get; set; }
    public TimeSpan Elapsed => _sw.Elapsed;

    public void Complete() => Dispose();

    public bool Fail(Exception exception) => Fail(ErrorTypes.Of(exception));
    public bool Fail(string errorType)
    {
        // The error type is written into Attributes before Dispose, so the recorded series carries
        // it.
        Attributes = Attributes.WithErrorType(errorType);
        Dispose();
        return false; // Continue to unwind the stack
    }

    public void Discard()
    {
        _completed = true;
        _sw.Stop();
    }

    public void Dispose()
    {
        // Guards against recording twice, as when Fail is followed by the Dispose of a using
        // block.
        if (_completed)
            return;

        _completed = true;
        _sw.Stop();
        _histogram.Record(Elapsed, Attributes);
    }
}
