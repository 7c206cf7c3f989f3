/*
 * Turns an alert detection or an alert failure into a structured event and hands it to the app
 * instance named by a notification channel. Both public dispatch methods check their arguments and
 * pass into one private overload, which differs only in whether query results or an errors array
 * arrive. That overload builds links into the web UI from the hosting base URI and assembles a
 * nested property dictionary. It then lets the alert's configured notification properties
 * overwrite top-level keys and invokes the app runner with the event. Query results are flattened
 * into row arrays, and the alert's time grouping is rendered as readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Data.Alerting;
using Seq.Data.Shared;
using Seq.Features.Apps.Runner;
using Seq.Features.Signals;
using Seq.Web.Host;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Structured;
using Seq.Storage;

namespace Seq.Features.Alerting
{
    class AlertNotifier : IAlertNotifier
    {
        /// <summary>
        /// Event type given to every notification event raised here, on both the success and the
        /// failure path.
        /// </summary>
        public const uint TopLevelAlertEventType = 2716299265;

        readonly IAppRunner _appRunner;
        readonly HostingConfiguration _hostingConfiguration;

        public AlertNotifier(IAppRunner appRunner, HostingConfiguration hostingConfiguration)
        {
            _appRunner = appRunner;
            _hostingConfiguration = hostingConfiguration;
        }

        /// <summary>
        /// Success path: errors go through as null, so the event carries a Source section with
        /// results and links, and Failures is null.
        /// </summary>
        public void DispatchAlertNotification(NotificationChannel notificationChannel, DateTime detectedAt, AlertProcessorEntry entry, DateTime rangeStart, DateTime rangeEnd, QueryResult results, QueryResult contributingEvents, DateTime? suppressedUntil, string contributingEventsFilter)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (results == null) throw new ArgumentNullException(nameof(results));
            DispatchAlertNotification(notificationChannel, detectedAt, entry, rangeStart, rangeEnd, results, contributingEvents, null, suppressedUntil, contributingEventsFilter);
        }

        /// <summary>
        /// Failure path: results, contributing events and filter go through as null, so Source is
        /// null in the event and Failures holds the errors array.
        /// </summary>
        public void DispatchAlertFailureNotification(NotificationChannel notificationChannel, DateTime detectedAt, AlertProcessorEntry entry, DateTime rangeStart, DateTime rangeEnd, string[] errors, DateTime? suppressedUntil)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (errors == null) throw new ArgumentNullException(nameof(errors));
            DispatchAlertNotification(notificationChannel, detectedAt, entry, rangeStart, rangeEnd, null, null, errors, suppressedUntil, null);
        }

        void DispatchAlertNotification(NotificationChannel notificationChannel, DateTime detectedAt, AlertProcessorEntry entry, DateTime rangeStart, DateTime rangeEnd, QueryResult results, QueryResult contributingEvents, string[] errors, DateTime? suppressedUntil, string contributingEventsFilter)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));

            // Trimming a trailing slash keeps each link below from containing a doubled slash
            // before the fragment.
            var baseUri = _hostingConfiguration.BaseUri.TrimEnd('/');
            var linkToAlert = baseUri + "/#/alerts/" + entry.AlertId;
            // The query with its condition is percent-escaped, and the range bounds use the
            // round-trip "o" format, so the events page opens over the evaluated window.
            var linkToEvents = $"{baseUri}/#/events?q={Uri.EscapeDataString(entry.QueryWithCondition)}&from={rangeStart:o}&to={rangeEnd:o}";
            if (entry.RawConfiguration.SignalExpression != null)
                linkToEvents += "&intersect=" + entry.RawConfiguration.SignalExpression.ToUriParameterValue();

            // A non-blank owner prefixes the title, e.g. owner "ops" and title "High CPU" give
            // "ops/High CPU"; with a blank owner the bare title is kept.
            var titleWithOwner = entry.RawConfiguration.Title;
            if (!string.IsNullOrWhiteSpace(entry.RawConfiguration.OwnerUsername))
                titleWithOwner = entry.RawConfiguration.OwnerUsername + "/" + titleWithOwner;

            // The contributing-events link is built only for alerts over the event stream. A null
            // filter is escaped as an empty filter rather than throwing.
            var linkToContributingEvents = entry.RawConfiguration.DataSource == DataSource.Stream
                ? $"{baseUri}/#/events?filter={Uri.EscapeDataString(contributingEventsFilter ?? "")}&from={rangeStart:o}&to={rangeEnd:o}"
                : null;
            // The signal intersection is appended only when a contributing-events link exists,
            // matching how the results link is built.
            if (linkToContributingEvents != null && entry.RawConfiguration.SignalExpression != null)
                linkToContributingEvents += "&intersect=" + entry.RawConfiguration.SignalExpression.ToUriParameterValue();

            var eventTitle = "Alert condition triggered by " + titleWithOwner;

            // Result tables are built only for what the caller supplied; on the failure path both
            // stay null.
            object resultSet = null;
            if (results != null)
                resultSet = BuildResultsTable(results);

            object contributingEventSet = null;
            if (contributingEvents != null)
                contributingEventSet = BuildResultsTable(contributingEvents);

            // The NamespacedAlertTitle, Alert, SuppressedUntil and Failures keys are always
            // present; Source is null whenever errors is non-null, so consumers can branch on it.
            var props = new Dictionary<string, object>
            {
                { "NamespacedAlertTitle", titleWithOwner },
                {
                    "Alert", new Dictionary<string, object>
                    {
                        {"Id", entry.AlertId},
                        {"Title", entry.RawConfiguration.Title},
                        {"Url", linkToAlert},
                        {"OwnerUsername", entry.RawConfiguration.OwnerUsername},
                        {"SignalExpressionDescription", entry.RawConfiguration.SignalExpressionDescription},
                        {"Query", entry.QueryWithCondition},
                        {"HavingClause", entry.RawConfiguration.Having},
                        {"TimeGrouping", DescribeTimeGrouping(entry.TimeGrouping)}
                    }
                },
                {
                    "Source", errors == null ? new Dictionary<string, object>
                    {
                        {"RangeStart", rangeStart.ToString("o")},
                        {"RangeEnd", rangeEnd.ToString("o")},
                        {"ResultsUrl", linkToEvents},
                        {"Results", resultSet},
                        {"ContributingEvents", contributingEventSet},
                        {"ContributingEventsUrl", linkToContributingEvents}
                    } : null
                },
                {"SuppressedUntil", suppressedUntil.HasValue ? suppressedUntil.Value.ToString("o") : null},
                {"Failures", errors}
            };

            // Configured properties are applied last, so one named e.g. Alert or Failures replaces
            // the built-in value under that key.
            foreach (var item in entry.RawConfiguration.NotificationProperties)
                props[item.Name] = item.Value;

            // A channel's custom message replaces both the rendered text and the message template;
            // without one, the template reads NamespacedAlertTitle from props. The notification
            // level's name becomes the event level.
            var evt = new StructuredEvent(detectedAt, 0, TopLevelAlertEventType, entry.RawConfiguration.NotificationLevel.ToString(), null, notificationChannel.NotificationMessage ?? eventTitle, notificationChannel.NotificationMessage ?? "Alert condition triggered by {NamespacedAlertTitle}", props, [], null, null, null, null, null, null, null, null, null);
            // The channel decides which app instance receives the event and which of its settings
            // are overridden.
            _appRunner.Invoke(notificationChannel.NotificationAppInstanceId, evt, notificationChannel.NotificationAppSettingOverrides);
        }

        static object BuildResultsTable(QueryResult results)
        {
            var rows = new List<object[]>();
            // Flatten calls back once per row; UTC DateTime cells become round-trip strings, while
            // other cells, including local or unspecified DateTimes, pass through unchanged.
            results.Flatten(cells => rows.Add(cells.Select(cell => cell is DateTime dt && dt.Kind == DateTimeKind.Utc ? (object)dt.ToString("o") : cell).ToArray()));
            return rows.ToArray();
        }

        /// <summary>
        /// Uses the TimeSpan components rather than totals, so a 90-minute window reads "1 hour, 30
        /// minutes".
        /// </summary>
        internal static string DescribeTimeGrouping(TimeSpan measurementWindow)
        {
            // Zero or missing components yield an empty string, and only exactly 1 takes the
            // singular unit.
            string DescribeOptional(int? value, string unit) =>
                value is null or 0 ? "" :
                value == 1 ? $"{value} {unit}" :
                $"{value} {unit}s";

            var segments = new List<string>
            {
                DescribeOptional(measurementWindow.Days, "day"),
                DescribeOptional(measurementWindow.Hours, "hour"),
                DescribeOptional(measurementWindow.Minutes, "minute"),
                DescribeOptional(measurementWindow.Seconds, "second")
            };

            // Empty segments are dropped before joining, so 1 day, 2 hours and 30 seconds gives "1
            // day, 2 hours, 30 seconds". Milliseconds are ignored, so a window under one second
            // gives an empty string.
            return string.Join(", ", segments.Where(unit => !string.IsNullOrEmpty(unit)));
        }
    }
}
