/*
 * Turns an alert outcome into a structured event and hands it to the alert's notification app. The
 * two public methods differ only in whether they pass timeseries results or error messages. Both
 * lead into the private overload, which builds dashboard and results links from the hosting base
 * URI and assembles the event properties. It then invokes the app instance with the alert's
 * setting overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flare.Events;
using Flare.Queries.Executor;
using Flare.Storage;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Signals;
using Seq.Server.Web.Host;

namespace Seq.Server.Features.Monitoring
{
    class AlertNotifier : IAlertNotifier
    {
        /// <summary>
        /// Event type identifier given to every alert event this class produces.
        /// </summary>
        const uint AlertEventId = 0xA1E77000;

        readonly IAppRunner _appRunner;
        readonly HostingConfiguration _hostingConfiguration;

        public AlertNotifier(IAppRunner appRunner, HostingConfiguration hostingConfiguration)
        {
            _appRunner = appRunner;
            _hostingConfiguration = hostingConfiguration;
        }

        /// <summary>
        /// Successful trigger: results are required, and Errors is left null in the event.
        /// </summary>
        public void DispatchAlertNotification(DateTime detectedAt, ActiveAlert activeAlert, DateTime rangeStart, DateTime rangeEnd, Timeseries[] results)
        {
            if (activeAlert == null)
                throw new ArgumentNullException(nameof(activeAlert));
            if (results == null)
                throw new ArgumentNullException(nameof(results));

            DispatchAlertNotification(detectedAt, activeAlert, rangeStart, rangeEnd, results, null);
        }

        /// <summary>
        /// Failed evaluation: errors are required, Results is null and Failed is true in the event.
        /// </summary>
        public void DispatchAlertFailureNotification(DateTime detectedAt, ActiveAlert activeAlert, DateTime rangeStart, DateTime rangeEnd, string[] errors)
        {
            if (activeAlert == null)
                throw new ArgumentNullException(nameof(activeAlert));
            if (errors == null)
                throw new ArgumentNullException(nameof(errors));

            DispatchAlertNotification(detectedAt, activeAlert, rangeStart, rangeEnd, null, errors);
        }

        void DispatchAlertNotification(DateTime detectedAt, ActiveAlert activeAlert, DateTime rangeStart, DateTime rangeEnd, Timeseries[] results, string[] errors)
        {
            if (activeAlert == null)
                throw new ArgumentNullException(nameof(activeAlert));

            // The trailing slash is trimmed so the fragment paths join with a single slash.
            var baseUri = _hostingConfiguration.BaseUri.TrimEnd('/');
            var dashboardUri = baseUri + "/#/dashboards?dashboardId=" + activeAlert.DashboardId;
            // The query text is escaped for the URI, and the range bounds are written in
            // round-trip ISO 8601 form.
            var resultsUri = $"{baseUri}/#/events?q={Uri.EscapeDataString(activeAlert.QueryWithCondition)}&from={rangeStart:o}&to={rangeEnd:o}";

            // Adds the signal as an intersect parameter only when the alert has one.
            if (activeAlert.Description.SignalExpression != null)
                resultsUri += "&intersect=" + activeAlert.Description.SignalExpression.ToUriParameterValue();

            // The event key comes from the detection time.
            var alertKey = StorageEvent.MakeKey(0, detectedAt);
            var ownerPath = "";
            // The owner username prefix appears only in the rendered message; the template and the
            // DashboardTitle property stay without it.
            if (!string.IsNullOrWhiteSpace(activeAlert.Description.OwnerUsername))
                ownerPath = activeAlert.Description.OwnerUsername + "/";

            // Each timeseries becomes a dictionary of its key and its slices, and each slice holds
            // its start time and rowset. The null-conditional leaves Results null for failures.
            var alertEvent = new StructuredEvent(
                alertKey,
                AlertEventId,
                new Dictionary<string, object>
                {
                    ["Timestamp"] = detectedAt.ToString("o"),
                    ["Level"] = activeAlert.Level.ToString(),
                    ["MessageTemplate"] = "Alert condition `{Condition}` detected on {DashboardTitle}/{ChartTitle}",
                    ["RenderedMessage"] = $"Alert condition `{activeAlert.Description.Condition}` detected on {ownerPath}{activeAlert.Description.DashboardTitle}/{activeAlert.Description.ChartTitle}",
                    ["Properties"] = new Dictionary<string, object>
                    {
                        ["AlertId"] = activeAlert.AlertId,
                        ["DashboardId"] = activeAlert.DashboardId,
                        ["DashboardTitle"] = activeAlert.Description.DashboardTitle,
                        ["DashboardUrl"] = dashboardUri,
                        ["ChartTitle"] = activeAlert.Description.ChartTitle,

                        ["OwnerId"] = activeAlert.OwnerId,
                        ["OwnerUsername"] = activeAlert.Description.OwnerUsername,
                        ["OwnerDisplayName"] = activeAlert.Description.OwnerDisplayName,

                        ["AlertRangeStart"] = rangeStart.ToString("o"),
                        ["AlertRangeEnd"] = rangeEnd.ToString("o"),
                        ["AlertTitle"] = activeAlert.Description.Title,
                        ["Condition"] = activeAlert.Description.Condition,
                        ["MeasurementWindow"] = activeAlert.MeasurementWindow.ToString("c"),
                        ["SuppressionTime"] = activeAlert.SuppressionTime.ToString("c"),
                        ["SignalExpression"] = activeAlert.Description.SignalExpression?.ToString(),

                        ["Query"] = activeAlert.QueryWithCondition,
                        ["ResultsUrl"] = resultsUri,

                        ["Failed"] = errors != null,
                        ["Errors"] = errors,
                        ["Results"] = results?.Select(ts => new Dictionary<string, object>
                        {
                            ["Key"] = (object[])ts.Key,
                            ["Slices"] = ts.Slices.Select(sl => new Dictionary<string, object>
                            {
                                ["SliceStart"] = sl.SliceStartUtc.ToString("o"),
                                ["Rowset"] = (object[][])sl.Rowset
                            }).Cast<object>().ToArray()
                        }).Cast<object>().ToArray()
                    }
                });

            // The overrides go with the event, so the app instance runs with this alert's own
            // settings.
            _appRunner.Invoke(activeAlert.NotificationAppInstanceId, alertEvent, activeAlert.NotificationAppSettingOverrides);
        }
    }
}
