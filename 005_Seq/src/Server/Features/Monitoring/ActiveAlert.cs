/*
 * Holds one alert's fixed configuration and decides, under a lock, when the alert is due and over
 * what time range. A caller first calls TryBeginCheck, which moves the scheduling time _lastCheck
 * to now and returns the range to query. The caller then reports the outcome through
 * CheckComplete, CheckFailed or CheckNotified. The failure and notification paths push _lastCheck
 * past the triggering range, so the same condition is not reported again at once. A separate set
 * of informational fields records outcome times and is read back as a snapshot by GetStatus.
 */
using System;
using System.Collections.Generic;
using Flare.Indexes.Expressions;
using Seq.Server.Util;
using Serilog.Events;

namespace Seq.Server.Features.Monitoring
{
    class ActiveAlert
    {
        static readonly TimeSpan MaximumInterval = TimeSpan.FromDays(1);
        static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// A check becomes due once the larger of a quarter of the measurement window and
        /// MinimumInterval has passed. For a 10-minute window that is 2.5 minutes; for a 1-minute
        /// window it is 30 seconds.
        /// </summary>
        const int IdealChecksPerInterval = 4;
        /// <summary>
        /// Scheduling time, kept apart from the informational _infLastCheck. TryBeginCheck sets it
        /// to the check time and BeginSuppression moves it ahead, so it can lie in the future.
        /// </summary>
        DateTime _lastCheck;

        public ActiveAlert(
            DateTime lastAssumedCheck, string dashboardId, string ownerId,
            string alertId, string queryWithCondition, string signalFilters, IndexExpression indexExpression,
            string ownerViewFilter, string combinedFilters,
            TimeSpan measurementWindow, TimeSpan stabilizationWindow, TimeSpan suppressionTime, LogEventLevel level,
            string notificationAppInstanceId, IReadOnlyDictionary<string, string> notificationAppSettingOverrides,
            AlertDescriptiveDetails description, AlertStatusDetails informationalStatus)
        {
            if (informationalStatus == null)
                throw new ArgumentNullException(nameof(informationalStatus));

            _lastCheck = lastAssumedCheck;
            DashboardId = dashboardId;
            OwnerId = ownerId;
            AlertId = alertId;
            QueryWithCondition = queryWithCondition;
            SignalFilters = signalFilters;
            IndexExpression = indexExpression;
            OwnerViewFilter = ownerViewFilter;
            CombinedFilters = combinedFilters;
            MeasurementWindow = measurementWindow;
            StabilizationWindow = stabilizationWindow;
            SuppressionTime = suppressionTime;
            Level = level;
            NotificationAppInstanceId = notificationAppInstanceId;
            NotificationAppSettingOverrides = notificationAppSettingOverrides?.Copy();
            Description = description ?? throw new ArgumentNullException(nameof(description));

            _infLastCheck = informationalStatus.LastCheck;
            _infLastNotification = informationalStatus.LastNotification;
            _infSuppressedUntil = informationalStatus.SuppressedUntil;
            _infIsFailing = informationalStatus.IsFailing;
        }

        public string DashboardId { get; }
        public string OwnerId { get; }
        public string AlertId { get; }
        public string QueryWithCondition { get; }
        public string SignalFilters { get; }
        public IndexExpression IndexExpression { get; }
        public string OwnerViewFilter { get; }
        public string CombinedFilters { get; }
        public TimeSpan MeasurementWindow { get; }
        public TimeSpan StabilizationWindow { get; }
        public TimeSpan SuppressionTime { get; }
        public LogEventLevel Level { get; }
        public string NotificationAppInstanceId { get; }
        public IReadOnlyDictionary<string, string> NotificationAppSettingOverrides { get; }
        /// <summary>
        /// Guards _lastCheck and the _inf fields, which the check outcome methods update while
        /// GetStatus and LastCheck read them.
        /// </summary>
        readonly object _sync = new object();
        DateTime? _infLastCheck, _infLastNotification, _infSuppressedUntil;
        bool _infIsFailing;

        public AlertDescriptiveDetails Description { get; }

        public AlertStatusDetails GetStatus()
        {
            lock (_sync)
            {
                return new AlertStatusDetails(
                    _infLastCheck,
                    _infLastNotification,
                    _infSuppressedUntil,
                    _infIsFailing);
            }
        }

        /// <summary>
        /// The time of the most recent check of this alert, or an assumed check time at alert creation.
        /// </summary>
        public DateTime LastCheck
        {
            get
            {
                lock (_sync)
                    return _lastCheck;
            }
        }

        public bool TryBeginCheck(DateTime now, out DateTime rangeStart, out DateTime rangeEnd)
        {
            lock (_sync)
            {
                var sinceLastCheck = now - _lastCheck;

                // Skips unless a full day has passed, or both a quarter of the window and 30
                // seconds have passed. A negative gap, after suppression has set _lastCheck ahead,
                // always falls below both thresholds.
                if (sinceLastCheck.Ticks < MaximumInterval.Ticks &&
                    (sinceLastCheck.Ticks < (MeasurementWindow.Ticks / IdealChecksPerInterval) ||
                    sinceLastCheck.Ticks < MinimumInterval.Ticks))
                {
                    rangeStart = rangeEnd = default(DateTime);
                    return false;
                }

                // The range ends StabilizationWindow before now and spans one window, then grows
                // backward by whole windows until it reaches the previous check. With a 10-minute
                // window, a 1-minute stabilization, now 12:05 and last check 11:30, the start
                // steps from 11:54 to 11:44, 11:34 and then 11:24, and the end is 12:04.
                rangeStart = now - MeasurementWindow - StabilizationWindow;
                while (rangeStart > _lastCheck)
                    rangeStart -= MeasurementWindow;
                rangeEnd = now - StabilizationWindow;

                // Recorded before the query runs, so a concurrent caller sees this check as
                // already taken.
                _lastCheck = now;
                return true;
            }
        }

        public override string ToString()
        {
            return AlertId + " on " + DashboardId;
        }

        /// <summary>
        /// Clears the failure flag and any suppression; only informational state changes here.
        /// </summary>
        public void CheckComplete()
        {
            lock (_sync)
            {
                _infIsFailing = false;
                _infLastCheck = DateTime.UtcNow;
                _infSuppressedUntil = null;
                // _lastCheck already set at check time
            }
        }

        public void CheckFailed(DateTime triggeredRangeEnd)
        {
            lock (_sync)
            {
                _infSuppressedUntil = BeginSuppression(triggeredRangeEnd);
                _infLastCheck = DateTime.UtcNow;
                _infIsFailing = true;
            }
        }

        public void CheckNotified(DateTime triggeredRangeEnd)
        {
            lock (_sync)
            {
                _infSuppressedUntil = BeginSuppression(triggeredRangeEnd);
                _infLastCheck = DateTime.UtcNow;
                _infIsFailing = false;
                _infLastNotification = _infLastCheck;
            }
        }

        /// <summary>
        /// Moves the schedule to the range end plus the longer of the window and SuppressionTime,
        /// and returns that time as the suppression end. A range end of 12:04 with a 10-minute
        /// window and 30-minute suppression gives 12:34, so the next check waits until 12:36:30. It
        /// is called only inside the lock held by CheckFailed and CheckNotified.
        /// </summary>
        DateTime BeginSuppression(DateTime triggeredRangeEnd)
        {
            var skip = Math.Max(MeasurementWindow.Ticks, SuppressionTime.Ticks);
            _lastCheck = triggeredRangeEnd.AddTicks(skip);
            return _lastCheck;
        }
    }
}
