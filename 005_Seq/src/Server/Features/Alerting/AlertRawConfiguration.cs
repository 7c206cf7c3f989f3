/*
 * Immutable snapshot of the alert settings carried by each processor entry and passed along with
 * notifications. AlertProcessor matches on OwnerId and SignalExpression to find the entries to
 * rebuild when a user or signal changes.
 */
using Seq.Data.Shared;
using Seq.Data.Signals.Expressions;

namespace Seq.Server.Features.Alerting;

class AlertRawConfiguration
{
    public AlertRawConfiguration(string title,
        string having,
        SignalExpression? signalExpression,
        string? signalExpressionDescription,
        string? ownerId,
        string? ownerUsername,
        Serilog.Events.LogEventLevel notificationLevel,
        IEnumerable<EventProperty> notificationProperties)
    {
        Title = title;
        Having = having;
        SignalExpression = signalExpression;
        SignalExpressionDescription = signalExpressionDescription;
        OwnerUsername = ownerUsername;
        NotificationLevel = notificationLevel;
        // ToList copies the properties into a new list, so later changes to the caller's sequence
        // don't reach this snapshot.
        NotificationProperties = notificationProperties.ToList() ?? throw new ArgumentNullException(nameof(notificationProperties));
        OwnerId = ownerId;
    }

    public string Title { get; }
    public string Having { get; }
    public SignalExpression? SignalExpression { get; }
    public string? SignalExpressionDescription { get; }
    public string? OwnerUsername { get; }
    public Serilog.Events.LogEventLevel NotificationLevel { get; }
    public IReadOnlyList<EventProperty> NotificationProperties { get; }
    public string? OwnerId { get; }
}
