/*
 * Helpers that time an operation into an attributed histogram. StartTimer creates a HistogramTimer
 * that runs from the call, and Time and TimeAsync wrap a delegate so its duration is recorded when
 * it exits. If the delegate throws, the error type is folded into the attributes first, and the
 * exception still propagates to the caller.
 */
namespace Seq.Engine.Diagnostics.Metrics.Internal;

public static class HistogramExtensions
{
    public static HistogramTimer<TAttributes> StartTimer<TAttributes>(this Histogram<TAttributes> histogram, TAttributes attributes)
        where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>
        => new(histogram, attributes);

    public static HistogramTimer<TAttributes> StartTimer<TAttributes>(this Histogram<TAttributes> histogram)
        where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>, new()
        => StartTimer(histogram, new TAttributes());


    public static TResult Time<TAttributes, TResult>(this Histogram<TAttributes> histogram, TAttributes attributes, Func<TResult> operation)
        where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>
    {
        // On a normal return, the using disposes the timer and records the duration. After Fail
        // the timer is already completed, so this Dispose adds nothing.
        using var timer = StartTimer(histogram, attributes);
        try { return operation(); }
        catch (Exception exception)
        {
            timer.Fail(exception);
            throw;
        }
    }

#pragma warning disable S4586
    public static async Task TimeAsync<TAttributes>(this Histogram<TAttributes> histogram, TAttributes attributes, Func<Task> operation)
        where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>
    {
        var timer = histogram.StartTimer(attributes);
        try
        {
            // The exception filter calls timer.Fail, which records the failed duration and returns
            // false. The catch body therefore never runs and the exception propagates unchanged,
            // and finally then disposes a timer that is already completed.
            await operation();
        }
        catch (Exception exception) when (timer.Fail(exception)) { }
        finally { timer?.Dispose(); }
    }
#pragma warning restore S4586
}
