/*
 * Server task that samples native storage metrics and logs them as a single Information event,
 * with one property per metric.
 */
using System.Threading;
using Seq.Engine.Events;
using Seq.Server.Tasks;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;

namespace Seq.Server.Features.Diagnostics.NativeStorage;


class NativeStorageMetricsReporterTask : IServerTask
{
    readonly IEventStoreDiagnostics _eventStore;
    readonly NativeStorageMetricsData _metrics;
    static readonly MessageTemplate MetricsMessageTemplate = new MessageTemplateParser().Parse("Storage server metrics");
    static readonly LogEventProperty[] NoProperties = { };

    public NativeStorageMetricsReporterTask(IEventStoreDiagnostics eventStore, NativeStorageMetricsData metrics)
    {
        _eventStore = eventStore ?? throw new System.ArgumentNullException(nameof(eventStore));
        _metrics = metrics ?? throw new System.ArgumentNullException(nameof(metrics));
    }
    
    public void Execute(CancellationToken cancel)
    {
        var logEvent = new LogEvent(System.DateTimeOffset.Now, LogEventLevel.Information, null, MetricsMessageTemplate, NoProperties);
        // Sample returns a counter as its change since the previous call, so a counter going from
        // 500 to 620 is logged as 120. On the first call, the raw value is logged.
        foreach (var (metricName, value) in _metrics.Sample(_eventStore, cancel))
        {
            logEvent.AddOrUpdateProperty(new LogEventProperty(metricName, new ScalarValue(value)));
        }
        
        // Goes to the static Serilog logger.
        Log.Write(logEvent);
    }
}
