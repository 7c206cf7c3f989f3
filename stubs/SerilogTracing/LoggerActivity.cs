// Stand-in for the SerilogTracing package (not served here): an activity started on a Serilog
// logger runs as a System.Diagnostics.Activity and, when it completes, is written to that logger
// as one span event carrying the trace and span ids, the parent span id and SpanStartTimestamp.
// Only the members that the program calls.
using System.Diagnostics;
using Serilog;
using Serilog.Events;

namespace SerilogTracing;

public sealed class LoggerActivity : IDisposable
{
    internal const string SpanStartTimestampPropertyName = "SpanStartTimestamp";
    internal const string ParentSpanIdPropertyName = "ParentSpanId";

    readonly ILogger? _logger;
    readonly Activity? _activity;
    readonly MessageTemplate? _messageTemplate;
    readonly Dictionary<string, LogEventProperty> _properties = new();
    bool _completed;

    internal LoggerActivity(ILogger logger, string messageTemplate, object?[]? propertyValues)
    {
        // A logger that writes nothing binds nothing, and the activity then does nothing either.
        if (!logger.BindMessageTemplate(messageTemplate, propertyValues, out var template, out var bound))
            return;

        _logger = logger;
        _messageTemplate = template;
        foreach (var property in bound)
            _properties[property.Name] = property;

        // Started as a child of the current activity, if any; events written while it runs carry
        // its trace and span ids.
        _activity = new Activity(messageTemplate);
        _activity.SetIdFormat(ActivityIdFormat.W3C);
        _activity.Start();
    }

    public void AddProperty(string propertyName, object? value, bool destructureObjects = false)
    {
        if (_logger != null && _logger.BindProperty(propertyName, value, destructureObjects, out var property))
            _properties[property.Name] = property;
    }

    /// <summary>
    /// Stops the activity and writes its span at the given level; only the first call writes.
    /// </summary>
    public void Complete(LogEventLevel? level = null, Exception? exception = null)
    {
        if (_completed) return;
        _completed = true;

        if (_logger == null || _activity == null || _messageTemplate == null)
            return;

        var spanLevel = level ?? (exception != null ? LogEventLevel.Error : LogEventLevel.Information);
        if (exception != null || spanLevel >= LogEventLevel.Error)
            _activity.SetStatus(ActivityStatusCode.Error, exception?.Message);

        _activity.Stop();

        if (!_logger.IsEnabled(spanLevel))
            return;

        var properties = new List<LogEventProperty>(_properties.Values)
        {
            new(SpanStartTimestampPropertyName, new ScalarValue(_activity.StartTimeUtc))
        };
        if (_activity.ParentSpanId != default)
            properties.Add(new LogEventProperty(ParentSpanIdPropertyName, new ScalarValue(_activity.ParentSpanId.ToHexString())));

        _logger.Write(new LogEvent(
            new DateTimeOffset(_activity.StartTimeUtc + _activity.Duration),
            spanLevel,
            exception,
            _messageTemplate,
            properties,
            _activity.TraceId,
            _activity.SpanId));
    }

    /// <summary>
    /// An activity that was not completed explicitly is completed at the default level.
    /// </summary>
    public void Dispose() => Complete();
}
