/*
 * Holds an alert's settings as read-only values fixed at construction: the title and owner, the
 * having condition, the signal expression and its description, the data source, and the level and
 * properties attached to notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Seq.Data.Shared;
using Seq.Data.Signals.Expressions;
using Serilog.Events;

namespace Seq.Features.Alerting;

class AlertRawConfiguration
{
    public AlertRawConfiguration(
        string title,
        string having,
        SignalExpression signalExpression,
        string signalExpressionDescription,
        DataSource dataSource,
        string ownerId,
        string ownerUsername, // can be null
        LogEventLevel notificationLevel,
        IEnumerable<EventProperty> notificationProperties)
    {
        Title = title;
        Having = having;
        SignalExpression = signalExpression;
        SignalExpressionDescription = signalExpressionDescription;
        DataSource = dataSource;
        OwnerUsername = ownerUsername;
        NotificationLevel = notificationLevel;
        // ToList takes a copy, so later changes to the caller's sequence do not reach this list.
        NotificationProperties = notificationProperties.ToList() ?? throw new ArgumentNullException(nameof(notificationProperties));
        OwnerId = ownerId;
    }

    public string Title { get; }

    /// <summary>
    /// Prefixes the owner's username when one is set, so owner ops and title High errors give ops /
    /// High errors; with a null username only the title is returned.
    /// </summary>
    public string FullTitle
    {
        get
        {
            StringBuilder builder = new StringBuilder();
            if (OwnerUsername != null) builder.Append($"{OwnerUsername} / ");
            builder.Append(Title);
            return builder.ToString();
        }
    }

    public string Having { get; }

    public SignalExpression SignalExpression { get; }

    public DataSource DataSource { get; }

    public string SignalExpressionDescription { get; }

    public string OwnerUsername { get; }

    public LogEventLevel NotificationLevel { get; }

    public IReadOnlyList<EventProperty> NotificationProperties { get; }

    public string OwnerId { get; }
}
