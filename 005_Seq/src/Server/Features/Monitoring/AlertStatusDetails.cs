/*
 * Immutable snapshot of an alert's check, notification, suppression and failure state, as returned
 * by ActiveAlert.GetStatus.
 */
using System;

namespace Seq.Server.Features.Monitoring
{
    class AlertStatusDetails
    {
        /// <summary>
        /// Shared instance for an alert with no recorded checks, notifications or suppression that
        /// is not failing.
        /// </summary>
        public static AlertStatusDetails Empty { get; } = new AlertStatusDetails(null, null, null, false);

        public AlertStatusDetails(DateTime? lastCheck, DateTime? lastNotification, DateTime? suppressedUntil, bool isFailing)
        {
            LastCheck = lastCheck;
            LastNotification = lastNotification;
            SuppressedUntil = suppressedUntil;
            IsFailing = isFailing;
        }

        public DateTime? LastCheck { get; }
        public DateTime? LastNotification { get; }
        public DateTime? SuppressedUntil { get; }
        public bool IsFailing { get; }
    }
}
