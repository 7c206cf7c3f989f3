/*
 * Runs a span as a System.Diagnostics activity from the "Seq" source and writes it to a Serilog
 * logger as one event when it ends. Begin starts the activity, binds the template and copies the
 * bound properties onto it as tags. Complete or Dispose then stops it, sets its status from the
 * level and writes a LogEvent stamped at the span's end with the trace and span ids. Only the
 * first completion has any effect. If the template cannot be bound, Begin returns an empty
 * instance whose completion does nothing and returns zero.
 */
using System.Diagnostics;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Util.Serilog;

public class SeqActivity : IDisposable
{
    static readonly ActivitySource _activitySource;

    /// <summary>
    /// The empty instance leaves _activityData null, so StopAndWrite returns zero without writing.
    /// </summary>
    private SeqActivity() { }

    private SeqActivity(
        ILogger logger,
        Activity activity,
        LogEventLevel defaultLevel,
        MessageTemplate messageTemplate,
        IEnumerable<LogEventProperty> properties)
    {
        _activityData = new ActivityData(logger, activity,
            messageTemplate, properties);
        _defaultLevel = defaultLevel;
    }

    static SeqActivity()
    {
        _activitySource = new ActivitySource("Seq", Program.Version);

        // StartActivity returns null when no listener samples the source. This listener takes
        // every activity from "Seq" with all data, so Begin's start can succeed.
        ActivitySource.AddActivityListener(Listener);
    }

    static ActivityListener Listener => new()
    {
        ShouldListenTo = s => s.Name == "Seq",
        Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
        ActivityStopped = _ => { }
    };

    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static SeqActivity Begin(
        ILogger logger,
        LogEventLevel defaultLevel,
        string messageTemplate,
        params object[] propertyValues)
    {
        // The activity is named by the raw template, not by the rendered message.
        var activity = _activitySource.StartActivity(messageTemplate, ActivityKind.Internal);
        if (activity == null)
        {
            throw new Exception("Failed to start an activity.");
        }

        // On a binding failure, disposing the activity stops it so it does not linger as the
        // current activity.
        if (!logger.BindMessageTemplate(messageTemplate,
                propertyValues, out MessageTemplate? template,
                out IEnumerable<LogEventProperty>? boundProps))
        {
            activity.Dispose();
            return new SeqActivity();
        }

        // Activities do not have named properties, which is how fixed
        // properties of spans are represented - we copy them into the
        // span as tags.

        var propList = boundProps!.ToList();

        activity.DisplayName = messageTemplate;

        // Each bound property becomes a tag, so the activity carries the same values that the log
        // event will carry.
        foreach (var property in propList)
        {
            activity.SetTag(property.Name, property.Value);
        }

        return new SeqActivity(logger, activity, defaultLevel, template!, propList);
    }

    TimeSpan StopAndWrite(LogEventLevel level, Exception? ex = null)
    {
        // After the first call, later ones return zero. For example, Complete(Error) followed by
        // Dispose writes only the Error event.
        if (_completed) return TimeSpan.Zero;
        _completed = true;

        if (!_activityData.HasValue) return TimeSpan.Zero;

        var (logger, activity, messageTemplate, properties) = _activityData.Value;

        // Verbose through Warning map to Ok and Error or Fatal map to Error; any other value
        // throws.
        var status = level switch
        {
            LogEventLevel.Verbose or LogEventLevel.Debug or LogEventLevel.Information or LogEventLevel.Warning => ActivityStatusCode.Ok,
            LogEventLevel.Error or LogEventLevel.Fatal => ActivityStatusCode.Error,
            _ => throw new ArgumentOutOfRangeException(nameof(level), level, null)
        };

        activity!.SetStatus(status, ex?.Message);

        if (ex != null)
        {
            activity.AddException(ex);
        }

        // Stopping first fixes Duration, which the timestamp and the return value both read.
        activity.Stop();

        // Write to Seq.
        if (logger!.IsEnabled(level))
        {
            // These span properties go ahead of the caller's properties in the event.
            var operationProp = Bind($"{SeqActivityProperties.Operation}", activity.OperationName);
            var statusProp = Bind($"{SeqActivityProperties.SpanStatus}", activity.Status);
            var parentIdProp = Bind($"{SeqActivityProperties.SpanParentId}", activity.ParentSpanId);
            // The "O" format keeps the start time in round-trip ISO 8601 form.
            var startProp = Bind($"{SeqActivityProperties.SpanStartTimestamp}", activity.StartTimeUtc.ToString("O"));

            LogEventProperty[] prologue =
            [
                operationProp,
                statusProp,
                parentIdProp,
                startProp
            ];

            // The timestamp is the span's end, so a start of 10:00:00 and a duration of 250 ms
            // give 10:00:00.250.
            logger.Write(new LogEvent(
                new DateTimeOffset(activity.StartTimeUtc + activity.Duration),
                level,
                ex,
                messageTemplate!,
                [..prologue, ..properties!],
                activity.TraceId,
                activity.SpanId));
        }

        // The duration is returned even when the event was not written.
        return _activityData.Value.Activity!.Duration;

        // Any property that cannot be bound throws, so no event is written with missing span
        // fields.
        LogEventProperty Bind(string name, object? value)
        {
            if (!logger.BindProperty(name, value, false, out var bound))
                throw new InvalidOperationException($"Property {value} could not be bound.");
            return bound;
        }
    }

    ///  <summary>
    ///  This duration isn't fully representative - certain
    ///  interface latencies will be excluded for this span.
    ///  </summary>
    public TimeSpan Complete(LogEventLevel? level = null)
    {
        // With no level given, the default from Begin is used; an explicit level overrides it.
        return StopAndWrite(level ?? _defaultLevel, null);
    }

    public TimeSpan Complete(LogEventLevel level, Exception? ex)
    {
        return StopAndWrite(level, ex);
    }

    public void Dispose()
    {
        // Completes incomplete scopes.

        // That's a bit scary and magical, but prevents some pretty
        // obscure bugs from rearing their heads (those that result
        // from incorrect manual timing).

        // The magic can be defeated by explicitly calling Complete() first.
        Complete();

        if (_activityData is not null)
        {
            var (_, activity, _, _) = _activityData.Value;
            // Complete has already stopped the activity, and disposing it releases it.
            activity!.Dispose();
        }
    }

    readonly LogEventLevel _defaultLevel;
    private readonly ActivityData? _activityData;
    /// <summary>
    /// Set by the first StopAndWrite and never reset.
    /// </summary>
    private bool _completed;

    /// <summary>
    /// Holds what StopAndWrite needs at completion; it is absent only on the empty instance.
    /// </summary>
    record struct ActivityData
    {
        public ILogger? Logger { get; set; }
        public Activity? Activity { get; set; }
        public MessageTemplate? MessageTemplate { get; set; }
        public IEnumerable<LogEventProperty>? Properties { get; set; }

        public ActivityData(ILogger? Logger, Activity? Activity, MessageTemplate? MessageTemplate,
            IEnumerable<LogEventProperty>? Properties)
        {
            this.Logger = Logger;
            this.Activity = Activity;
            this.MessageTemplate = MessageTemplate;
            this.Properties = Properties;
        }

        public readonly void Deconstruct(out ILogger? Logger, out Activity? Activity, out MessageTemplate? MessageTemplate,
            out IEnumerable<LogEventProperty>? Properties)
        {
            Logger = this.Logger;
            Activity = this.Activity;
            MessageTemplate = this.MessageTemplate;
            Properties = this.Properties;
        }
    }
}
