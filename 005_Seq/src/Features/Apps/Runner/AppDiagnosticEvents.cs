/*
 * Builds one Warning-level event from a Serilog message template, its arguments and an exception,
 * timestamped now in UTC. Returns it rendered as a single compact JSON string.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Seq.Features.Apps.Runner;

static class AppDiagnosticEvents
{
    public static string MakeWarning(Exception exception, string messageTemplate, params object[] propertyValues)
    {
        Log.BindMessageTemplate(messageTemplate, propertyValues, out var template, out var properties);

        var evt = new LogEvent(DateTimeOffset.UtcNow, LogEventLevel.Warning, exception, template, properties);

        var writer = new StringWriter();
        new Serilog.Formatting.Compact.CompactJsonFormatter().Format(evt, writer);
        return writer.ToString();
    }
}
