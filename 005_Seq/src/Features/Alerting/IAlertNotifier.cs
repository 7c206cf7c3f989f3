/*
 * Sends alert notifications to a channel. The normal path passes query results, contributing
 * events and an optional contributing-events filter. The failure path passes error messages
 * instead. Both take the detection time, the processor entry, the queried time range and an
 * optional suppression end.
 */
using System;
using Seq.Data.Alerting;
using Seq.Engine.Queries.Executor;

namespace Seq.Features.Alerting;

interface IAlertNotifier
{
    void DispatchAlertNotification(
        NotificationChannel notificationChannel,
        DateTime detectedAt,
        AlertProcessorEntry entry,
        DateTime rangeStart,
        DateTime rangeEnd,
        QueryResult results,
        QueryResult contributingEvents,
        DateTime? suppressedUntil,
        string? contributingEventsFilter);

    void DispatchAlertFailureNotification(
        NotificationChannel notificationChannel,
        DateTime detectedAt,
        AlertProcessorEntry entry,
        DateTime rangeStart,
        DateTime rangeEnd,
        string[] errors,
        DateTime? suppressedUntil);
}
