using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Seq.Data.Alerting;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes.Expressions;

namespace Seq.Features.Alerting;

/// <summary>
/// Holds one alert's check schedule. The lock guards _lastCheck and _maximumRangeStart, which
/// TryBeginCheck and BeginSuppression read and then write together.
/// </summary>
class AlertProcessorEntry
{
    static readonly TimeSpan MaximumInterval = TimeSpan.FromDays(1);
    static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(30);
    static readonly TimeSpan StabilizationWindow = TimeSpan.FromSeconds(30);
    const int IdealChecksPerInterval = 4;

    DateTime? _lastCheck;
    DateTime? _maximumRangeStart;
    readonly Lock _sync = new();

    public AlertProcessorEntry(
        DateTime? lastAssumedCheck,
        string alertId,
        string queryWithCondition,
        IndexExpression indexExpression,
        SeqExpression combinedFilters,
        TimeSpan timeGrouping,
        TimeSpan suppressionTime,
        IEnumerable<NotificationChannel> notificationChannels,
        AlertRawConfiguration description,
        ContributingEventQueryTemplate contributingEventQueryTemplate)
    {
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

    public string AlertId { get; }

    public string QueryWithCondition { get; }

    public IndexExpression IndexExpression { get; }

    public SeqExpression CombinedFilters { get; }

    public TimeSpan TimeGrouping { get; }

    TimeSpan SuppressionTime { get; }

    public IReadOnlyCollection<NotificationChannel> NotificationChannels { get; }

    public AlertRawConfiguration RawConfiguration { get; }

    public ContributingEventQueryTemplate ContributingEventQueryTemplate { get; }

    public DateTime? LastCheck
    {
        get { using var _ = _sync.EnterScope(); return _lastCheck; }
    }

    public bool TryBeginCheck(DateTime now, [NotNullWhen(true)] out DateTime? rangeStart, [NotNullWhen(true)] out DateTime? rangeEnd)
    {
        using var _ = _sync.EnterScope();

        // Null when there has been no check yet. Lifted comparisons with null are false, so the
        // skip test below fails and the first call always runs a check.
        var fullPeriodLag = _lastCheck != null ? (now - _lastCheck.Value).Ticks : (long?)null;
        // Skip unless the lag has reached a day, or has reached both TimeGrouping/4 and 30s. With
        // a 10 min grouping, checks run at most every 2.5 min; with 1 min, the 30s floor wins over
        // 15s.
        if (fullPeriodLag < MaximumInterval.Ticks &&
            (fullPeriodLag < TimeGrouping.Ticks / IdealChecksPerInterval ||
             fullPeriodLag < MinimumInterval.Ticks))
        {
            rangeStart = null;
            rangeEnd = null;
            return false;
        }

        // The range stops StabilizationWindow short of now, so the newest 30s is left to a later
        // check.
        rangeEnd = now - StabilizationWindow;
        rangeStart = rangeEnd.Value - TimeGrouping;

        // wait for the window to become ready for eval
        // if lagging, scroll the start until we are stabilized

        if (rangeStart > _maximumRangeStart)
        {
            // Only reached once a previous check has set the bound. Starting from the last range
            // end leaves no gap between consecutive ranges.
            rangeStart = _maximumRangeStart.Value;

            var attemptEnd = rangeStart.Value + TimeGrouping;
            // In this branch the old bound lies more than one grouping before rangeEnd, so this
            // test holds.
            if (!(attemptEnd <= rangeEnd.Value))
                throw new InvalidOperationException("Assertion `attemptEnd > rangeEnd.Value` failed.");

            // The end grows in whole groupings. Example: grouping 5 min, start 10:00, rangeEnd
            // 10:17, giving 10:05, 10:10, 10:15, so the end is 10:15.
            while (attemptEnd + TimeGrouping <= rangeEnd.Value)
                attemptEnd += TimeGrouping;

            rangeEnd = attemptEnd;
        }

        _lastCheck = now;
        // The next range may not start later than where this one ended.
        _maximumRangeStart = rangeEnd;
        return true;
    }


    public override string ToString() => AlertId;

    /// <summary>
    /// Pushes the next range start forward by SuppressionTime and sets _lastCheck to a future time,
    /// which it returns. Until now passes that time, the lag is negative and TryBeginCheck returns
    /// false. Example: bound 10:00, suppression 1 h, grouping 5 min, giving start 11:00 and next
    /// check 11:05:30.
    /// </summary>
    public DateTime BeginSuppression(DateTime now)
    {
        using var _ = _sync.EnterScope();

        // because we operate a move window, we need a subtle way to mask if the alert is in danger of firing again on its next checkpoint
        // we do this by moving the start point of the next cycle
        // and we do that by moving that maximum range start a little

        _maximumRangeStart = (_maximumRangeStart ?? now).Add(SuppressionTime);

        // this is how we schedule the next checkpoint when we're suppressed
        var penalty = TimeGrouping + StabilizationWindow;
        _lastCheck = _maximumRangeStart.Value.Add(penalty);

        return _lastCheck.Value;
    }
}
