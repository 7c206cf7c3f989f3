/*
 * Serilog enricher that stamps one fixed property onto every event passing through a pipeline.
 */
using System;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Features.Telemetry.Enrichers;

class ForcedPropertyEnricher : ILogEventEnricher
{
    public ForcedPropertyEnricher(LogEventProperty property)
    {
        _property = property ?? throw new ArgumentNullException(nameof(property));
    }

    readonly LogEventProperty _property;

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // AddOrUpdateProperty overwrites any property of the same name already on the event, so
        // the forced value always wins.
        logEvent.AddOrUpdateProperty(_property);
    }
}
