using System;
using System.Collections.Generic;
using Seq.Engine.Time;
using Serilog.Events;

namespace Seq.Data.Alerting;

/// <summary>
/// An alert that was detected.
/// </summary>
public class AlertOccurrence
{
    /// <summary>
    /// Create an alert occurrence.
    /// </summary>
    /// <param name="detectedAt">The moment that the alert was detected.</param>
    /// <param name="detectedOverRange">The range of event data for which the alert was generated.</param>
    public AlertOccurrence(DateTime detectedAt, DateTimeRange detectedOverRange, LogEventLevel notificationLevel)
    {
        // Nothing is validated, and detectedAt need not fall within the range. Pruning is keyed on
        // the range end, not detection time, and Notifications starts empty.
        DetectedAt = detectedAt;
        DetectedOverRange = detectedOverRange;
        NotificationLevel = notificationLevel;
    }

    /// <summary>
    /// The detection time.
    /// </summary>
    public DateTime DetectedAt { get; }

    /// <summary>
    /// The occurrence window.
    /// </summary>
    public DateTimeRange DetectedOverRange { get; }

    /// <summary>
    /// The level that will be assigned to the occurrence.
    /// </summary>
    public LogEventLevel NotificationLevel { get; }

    /// <summary>
    /// App instance IDs that will be invoked in response to the occurrence.
    /// </summary>
    public List<AlertNotification> Notifications { get; } = [];

    /// <summary>
    /// The datetime that can be used to arrange or prune occurrences.
    /// </summary>
    internal DateTime RetentionKey => DetectedOverRange.End;

    /// <summary>
    /// Export a stripped-down representation of the occurrence for correlating events.
    /// </summary>
    public AlertOccurrenceRange Range() => new(DetectedOverRange);
}

/// <summary>
/// The range of an alert occurrence.
/// </summary>
public readonly struct AlertOccurrenceRange(DateTimeRange detectedOverRange)
{
    /// <summary>
    /// The occurrence window.
    /// </summary>
    public DateTimeRange DetectedOverRange { get; } = detectedOverRange;
}
