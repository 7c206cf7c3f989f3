/*
 * Sends alert notifications: one method reports an alert firing along with its timeseries results,
 * and the other reports a failure along with its error messages.
 */
using System;
using Flare.Queries.Executor;

namespace Seq.Server.Features.Monitoring
{
    interface IAlertNotifier
    {
        void DispatchAlertNotification(DateTime detectedAt, ActiveAlert activeAlert, DateTime rangeStart, DateTime rangeEnd, Timeseries[] results);
        void DispatchAlertFailureNotification(DateTime detectedAt, ActiveAlert activeAlert, DateTime rangeStart, DateTime rangeEnd, string[] errors);
    }
}
