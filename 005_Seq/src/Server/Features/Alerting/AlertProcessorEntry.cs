using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seq.Data.Alerting;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Time;

namespace Seq.Server.Features.Alerting;

/// <summary>
/// Scheduling state for one alert: decides when it is due to be checked and which time range the
/// check covers.
/// </summary>
class AlertProcessorEntry
{
    static readonly TimeSpan MaximumInterval = TimeSpan.FromDays(1);
    static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Range ends stop 30 seconds before now so late-arriving events are counted when a range is
    /// queried.
    /// </summary>
    static readonly TimeSpan StabilizationWindow = TimeSpan.FromSeconds(30);
    const int IdealChecksPerInterval = 4;

    readonly IClock _clock;
    DateTime? _lastCheck;
    readonly Lock _sync = new();
    
    public AlertProcessorEntry(
        IClock clock,
        DateTime? lastAssumedCheck,
        string alertId,
        string queryWithCondition,
        IndexExpression indexExpression,
        SeqExpression combinedFilters,
        TimeSpan timeGrouping,
        TimeSpan suppressionTime,
        IEnumerable<NotificationChannel> notificationChannels,
        AlertRawConfiguration description,
        ContributingEventQueryTemplate? contributingEventQueryTemplate)
    {
        _clock = clock;
        _lastCheck = lastAssumedCheck;
        AlertId = alertId;
        QueryWithCondition = queryWithCondition;
        IndexExpression = indexExpression;
        CombinedFilters = combinedFilters;
        TimeGrouping = timeGrouping;
        SuppressionTime = suppressionTime;
        RawConfiguration = description ?? throw new ArgumentNullException(nameof(description));
        ContributingEventQueryTemplate = contributingEventQueryTemplate;
        NotificationChannels = notificationChannels.ToArray();
    }

    /// <summary>
    /// The last time the alert was checked; the last time range end.
    /// </summary>
    public DateTime? LastCheck
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _lastCheck;
            }
        }
    }

    public string AlertId { get; }
    public string QueryWithCondition { get; }
    public IndexExpression IndexExpression { get; }
    public SeqExpression CombinedFilters { get; }
    public TimeSpan TimeGrouping { get; }
    TimeSpan SuppressionTime { get; }
    public IReadOnlyCollection<NotificationChannel> NotificationChannels { get; }
    public AlertRawConfiguration RawConfiguration { get; }
    public ContributingEventQueryTemplate? ContributingEventQueryTemplate { get; }

    /// <summary>
    /// Test whether enough time has passed since the last check, and determine the next range, if so.
    /// </summary>
    /// <param name="now">The current time, as UTC.</param>
    /// <param name="rangeStart">The time of the last check (or an estimate based on the frequency, if it's the first).</param>
    /// <param name="rangeEnd">A time long enough ago that queries against the range will have stabilized.</param>
    /// <returns>Whether the check should be performed or not.</returns>
    public bool TryBeginCheck(DateTime now, out DateTime rangeStart, out DateTime rangeEnd)
    {
        using (_sync.EnterScope())
        {
            // With no previous check, the interval is null, every comparison is false, and the
            // check always proceeds.
            var interval = now - _lastCheck;

            // A check is due once a quarter of the time grouping and at least 30 seconds have
            // passed, or always after a day; e.g. a 10-minute grouping is checked every 2.5
            // minutes.
            if (interval < MaximumInterval &&
                (interval < TimeSpan.FromTicks(TimeGrouping.Ticks / IdealChecksPerInterval) || interval < MinimumInterval))
            {
                rangeStart = default;
                rangeEnd = default;
                return false;
            }

            // Steps back by whole groupings until the range reaches the previous range end, so
            // consecutive ranges overlap rather than leave gaps; e.g. a 10-minute grouping checked
            // 2.5 minutes apart still covers a full 10 minutes.
            rangeStart = now - TimeGrouping - StabilizationWindow;
            while (rangeStart > _lastCheck - StabilizationWindow)
            {
                rangeStart = rangeStart - TimeGrouping;
            }

            rangeEnd = now - StabilizationWindow;
            _lastCheck = now;

            return true;
        }
    }

    public override string ToString()
    {
        return AlertId;
    }

    public DateTime BeginSuppression()
    {
        using (_sync.EnterScope())
        {
            var suppression = Math.Max(TimeGrouping.Ticks, SuppressionTime.Ticks);
            // Pushing the last check into the future blocks TryBeginCheck until at least the
            // longer of the grouping and the suppression time has passed.
            _lastCheck = (_lastCheck ?? _clock.UtcNow).AddTicks(suppression);

            return _lastCheck.Value;
        }
    }
}
