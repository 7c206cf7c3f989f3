using Seq.Config;
using Seq.Data.Inputs;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Expressions;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Features.Security;
using Seq.InputOutput.Ingestion;
using Serilog;
using Serilog.Events;

namespace Seq.Features.Inputs;

/// <summary>
/// A source of events with its settings: the filter that events must pass, the properties added to
/// them, and the counters of what arrives. A replacement input built from an existing one keeps
/// its counters, so changing the settings doesn't reset the measurements.
/// </summary>
class Input
{
    readonly Flare.PreparedPredicate? _filter;

    public Input(IDataStore dataStore, InputSettings inputSettings, Input? existing = null)
    {
        ArgumentNullException.ThrowIfNull(dataStore);
        InputSettings = inputSettings ?? throw new ArgumentNullException(nameof(inputSettings));

        var filter = inputSettings.Filter?.Filter;
        if (filter != null)
        {
            if (!UserExpressionSyntax.TryParseStrictFilter(filter, out var expression, out var error))
                throw new ArgumentException($"The input filter `{filter}` is invalid: {error}");
            _filter = dataStore.PreparePredicate(expression);
        }

        ArrivedEvents = existing?.ArrivedEvents ?? new RateCounter();
        IngestedEvents = existing?.IngestedEvents ?? new RateCounter();
        IngestedBytes = existing?.IngestedBytes ?? new RateCounter();
        InvalidPayloads = existing?.InvalidPayloads ?? new RateCounter();
        LateSamples = existing?.LateSamples ?? new RateCounter();
    }

    public InputSettings InputSettings { get; }

    public RateCounter ArrivedEvents { get; }
    public RateCounter IngestedEvents { get; }
    public RateCounter IngestedBytes { get; }
    public RateCounter InvalidPayloads { get; }
    public RateCounter LateSamples { get; }

    public InputMetrics GetMetrics() => new(ArrivedEvents, IngestedEvents, IngestedBytes, InvalidPayloads);

    /// <summary>
    /// An input without a filter or minimum level accepts every event; events without a level
    /// (metric samples) pass the minimum level.
    /// </summary>
    public bool CanIngest(IDataStore dataStore, FlatEvent evt)
    {
        return (InputSettings.MinimumLevel is not { } minimumLevel || LevelOf(evt) is not { } level || level >= minimumLevel) &&
               (_filter == null || dataStore.Test(_filter, evt));
    }

    // Serilog's level names and the OpenTelemetry ones (TRACE, INFO, WARN, ...) differ, but not in
    // their first letter; an unrecognised level counts as Information.
    static LogEventLevel? LevelOf(FlatEvent evt)
    {
        return EventEncoder.Decode(evt.Key, evt.Value).Level?.ToLowerInvariant().FirstOrDefault() switch
        {
            null => null,
            'v' or 't' => LogEventLevel.Verbose,
            'd' => LogEventLevel.Debug,
            'w' => LogEventLevel.Warning,
            'e' => LogEventLevel.Error,
            'f' or 'c' => LogEventLevel.Fatal,
            _ => LogEventLevel.Information
        };
    }

    public ITimestampPolicy CreateTimestampPolicy(IClock clock, SeqStorageConfig storageConfig, ILogger log, ISeqPrincipal? principal = null)
    {
        return InputSettings.UseServerTimestamps ? new ServerTimestampPolicy(clock) : new AlwaysUseClientTimestamps();
    }
}
