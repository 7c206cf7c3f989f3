/*
 * Converts an OpenTelemetry service request into flat events paired with storage schemas, bounded
 * by a maximum raw content length and governed by a timestamp policy. As the NotNullWhen
 * attributes declare, a true result sets the events array and a false result sets an error message
 * instead.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Seq.Data.Shared;
using Seq.Engine;
using Seq.Engine.Flat;
using Seq.InputOutput.Ingestion;

namespace Seq.Features.OpenTelemetry;

interface IOpenTelemetryServiceRequestMapping<in TRequest>
{
    bool ReadFromServiceRequest(
        TRequest request,
        ulong rawEventMaximumContentLength,
        ITimestampPolicy timestampPolicy,
        IReadOnlyList<EventProperty> appliedProperties,
        [NotNullWhen(true)] out (FlatEvent Event, StorageSchema Schema)[]? events,
        [NotNullWhen(false)] out string? errorMessage);
}
