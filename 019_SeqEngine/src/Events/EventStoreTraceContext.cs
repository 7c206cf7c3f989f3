/*
 * Scopes event-store tracing to an async flow and pairs each traced operation with a histogram
 * timing. A static AsyncLocal depth counter is raised by Begin and restored by Dispose, so
 * IsActive is true only inside at least one undisposed context on the current async path.
 * StartActivity always starts a histogram timer, but creates a Serilog logger activity only while
 * IsActive holds. EventStoreActivity then ties the two together, so that Fail and Dispose act on
 * both.
 */
using System.Diagnostics;
using Serilog;
using Serilog.Core;
using SerilogTracing;
using System.Threading;
using Serilog.Events;
using Seq.Engine.Diagnostics.Metrics;
using Serilog.Context;
using Seq.Engine.Diagnostics.Metrics.Internal;

namespace Seq.Engine.Events;

public sealed class EventStoreTraceContext : IDisposable
{
    /// <summary>
    /// Per async flow, the current nesting depth; child tasks see the value their parent had when
    /// they started.
    /// </summary>
    static readonly AsyncLocal<int> _depth = new();

    /// <summary>
    /// Depth that was current before this context's Begin call, restored on dispose.
    /// </summary>
    int _initialDepth;

    public EventStoreTraceContext(int initialDepth)
    {
        _initialDepth = initialDepth;
    }

    /// <summary>
    /// Records the depth and then increments it: from depth 0, the outer Begin returns a context
    /// holding 0 and sets depth 1, and a nested Begin returns one holding 1 and sets depth 2.
    /// </summary>
    public static EventStoreTraceContext Begin()
    {
        var initialDepth = _depth.Value;
        _depth.Value++;
        return new EventStoreTraceContext(initialDepth);
    }

    internal static bool IsActive => _depth.Value > 0;

    /// <summary>
    /// Restores the recorded depth rather than decrementing, so disposing the outer context
    /// (holding 0) also clears any inner levels still open.
    /// </summary>
    public void Dispose()
    {
        _depth.Value = _initialDepth;
    }

    /// <summary>
    /// Convenience overload that uses freshly constructed default attributes.
    /// </summary>
    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static EventStoreActivity<TAttributes> StartActivity<TAttributes>(Type context, Histogram<TAttributes> histogram, string messageTemplate, params object?[] propertyValues)
        where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>, new()
        => StartActivity(context, histogram, new TAttributes(), messageTemplate, propertyValues);

    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static EventStoreActivity<TAttributes> StartActivity<TAttributes>(Type context, Histogram<TAttributes> histogram, TAttributes attributes, string messageTemplate, params object?[] propertyValues)
        where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>
    {
        return StartActivity(IsActive, context, histogram, attributes, messageTemplate, propertyValues);
    }

    /// <summary>
    /// When inactive, only the metric timer runs and no log activity is created, so span logging is
    /// confined to Begin scopes.
    /// </summary>
    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    static EventStoreActivity<TAttributes> StartActivity<TAttributes>(bool isActive, Type context, Histogram<TAttributes> histogram, TAttributes attributes, string messageTemplate, params object?[] propertyValues)
        where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>
    {
        return new EventStoreActivity<TAttributes>(
            isActive
                ? Log.ForContext(context).StartActivity(messageTemplate, propertyValues)
                : null, histogram, attributes);
    }
}

/// <summary>
/// Couples one histogram timer with an optional logger activity for a single store operation.
/// </summary>
public class EventStoreActivity<TAttributes> : IDisposable
    where TAttributes : IErrorMetricAttributes<TAttributes>, IEquatable<TAttributes>
{
    public EventStoreActivity(LoggerActivity? activity, Histogram<TAttributes> histogram, TAttributes attributes)
    {
        // The timer starts at construction, so the measured duration covers everything up to
        // Dispose.
        Metric = histogram.StartTimer(attributes);
        Activity = activity;
    }

    public HistogramTimer<TAttributes> Metric { get; }
    public LoggerActivity? Activity { get; }

    /// <summary>
    /// Marks the metric failed with the error type, attaches any error strings as an "Errors"
    /// property, and completes the activity at the given level; a null errors array just skips the
    /// property.
    /// </summary>
    public void Fail(LogEventLevel level, string errorType, string[] errors)
    {
        Metric.Fail(errorType);
        if (errors is not null)
        {
            Activity?.AddProperty("Errors", errors, true);
        }

        Activity?.Complete(level);
    }

    /// <summary>
    /// Classifies the exception through ErrorTypes.Of and records its full ToString text as the
    /// only error.
    /// </summary>
    public void Fail(LogEventLevel level, Exception e)
    {
        Fail(level, ErrorTypes.Of(e), [e.ToString()]);
    }

    /// <summary>
    /// Stops the timer before disposing the activity; it is still required after Fail.
    /// </summary>
    public void Dispose()
    {
        Metric.Dispose();
        Activity?.Dispose();
    }
}
