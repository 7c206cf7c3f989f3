/*
 * Turns an alert outcome, either query results or a list of failures, into one structured event
 * and hands it to an app instance through the app runner. The two public entry points check their
 * arguments and then share a private method. That method builds links into the web UI from the
 * configured base URI and a nested property dictionary describing the alert and its checked range.
 * It then lays the alert's own notification properties over that dictionary. Result tables are
 * flattened row by row, with UTC dates written as round-trip strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Data.Alerting;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Structured;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Signals;
using Seq.Server.Web.Host;
using Seq.Storage;

namespace Seq.Server.Features.Alerting;

class AlertNotifier : IAlertNotifier
{
    /// <summary>
    /// Event type given to every notification event built by this class.
    /// </summary>
    public const uint TopLevelAlertEventType = 0xA1E47001;

    readonly IAppRunner _appRunner;
    readonly HostingConfiguration _hostingConfiguration;

    public AlertNotifier(IAppRunner appRunner, HostingConfiguration hostingConfiguration)
    {
        _appRunner = appRunner;
        _hostingConfiguration = hostingConfiguration;
    }

    public void DispatchAlertNotification(NotificationChannel notificationChannel, DateTime detectedAt, AlertProcessorEntry entry, DateTime rangeStart, DateTime rangeEnd, QueryResult results, QueryResult? contributingEvents, DateTime? suppressedUntil)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (results == null) throw new ArgumentNullException(nameof(results));
            
        // Passing null errors makes the shared overload fill the "Source" section and leave
        // "Failures" null.
        DispatchAlertNotification(notificationChannel, detectedAt, entry, rangeStart, rangeEnd, results, contributingEvents, null, suppressedUntil);
    }

    public void DispatchAlertFailureNotification(NotificationChannel notificationChannel, DateTime detectedAt, AlertProcessorEntry entry, DateTime rangeStart, DateTime rangeEnd, string[] errors, DateTime? suppressedUntil)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (errors == null) throw new ArgumentNullException(nameof(errors));

        // With null results and non-null errors, "Source" becomes null and "Failures" carries the
        // error messages.
        DispatchAlertNotification(notificationChannel, detectedAt, entry, rangeStart, rangeEnd, null, null, errors, suppressedUntil);
    }
        
    void DispatchAlertNotification(NotificationChannel notificationChannel, DateTime detectedAt, AlertProcessorEntry entry, DateTime rangeStart, DateTime rangeEnd, QueryResult? results, QueryResult? contributingEvents, string[]? errors, DateTime? suppressedUntil)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        // Trailing slashes are trimmed so a base URI ending in '/' does not produce "//#/" in the
        // links.
        var baseUri = _hostingConfiguration.BaseUri.TrimEnd(['/']);
        var alertUri = $"{baseUri}/#/alerts/{entry.AlertId}";

        // The query is escaped because it sits inside the link's query string, and the range
        // bounds use the round-trip "o" format.
        var searchUri = $"{baseUri}/#/events?q={Uri.EscapeDataString(entry.QueryWithCondition)}&from={rangeStart:o}&to={rangeEnd:o}";
        if (entry.RawConfiguration.SignalExpression != null)
            searchUri += "&intersect=" + entry.RawConfiguration.SignalExpression.ToUriParameterValue();

        var ownerPrefix = entry.RawConfiguration.Title;
        // With title "High CPU" and owner "ops" the prefix is "ops/High CPU". A blank or
        // whitespace owner leaves just the title.
        if (!string.IsNullOrWhiteSpace(entry.RawConfiguration.OwnerUsername))
        {
            ownerPrefix = entry.RawConfiguration.OwnerUsername + "/" + ownerPrefix;
        }
            
        var message = $"Alert condition triggered by {ownerPrefix}";

        var resultsObject = results != null ? BuildResultsTable(results) : null;
        var contributingEventsObject = contributingEvents != null ? BuildResultsTable(contributingEvents) : null;

        var properties = new Dictionary<string, object?>
        {
            ["NamespacedAlertTitle"] = ownerPrefix,
            ["Alert"] = new Dictionary<string, object?>
            {
                ["Id"] = entry.AlertId,
                ["Title"] = entry.RawConfiguration.Title,
                ["Url"] = alertUri,
                ["OwnerUsername"] = entry.RawConfiguration.OwnerUsername,
                ["SignalExpressionDescription"] = entry.RawConfiguration.SignalExpressionDescription,
                ["Query"] = entry.QueryWithCondition,
                ["HavingClause"] = entry.RawConfiguration.Having,
                ["TimeGrouping"] = DescribeTimeGrouping(entry.TimeGrouping)
            },
            ["Source"] = errors == null ? new Dictionary<string, object?>
            {
                ["RangeStart"] = rangeStart.ToString("o"),
                ["RangeEnd"] = rangeEnd.ToString("o"),
                ["ResultsUrl"] = searchUri,
                ["Results"] = resultsObject,
                ["ContributingEvents"] = contributingEventsObject,
            }: null,
            ["SuppressedUntil"] = suppressedUntil?.ToString("o"),
            ["Failures"] = errors
        };

        // Configured properties are applied last, so one with the same name as a built-in key such
        // as "Alert" or "Source" replaces it.
        foreach (var eventProperty in entry.RawConfiguration.NotificationProperties)
        {
            properties[eventProperty.Name] = eventProperty.Value;
        }

        // When the channel has no message of its own, the text uses the composed message and the
        // template falls back to one that reads the "NamespacedAlertTitle" property.
        var notificationEvent = new StructuredEvent(
            detectedAt,
            0UL,
            TopLevelAlertEventType,
            entry.RawConfiguration.NotificationLevel.ToString(),
            null,
            notificationChannel.NotificationMessage ?? message,
            (notificationChannel.NotificationMessage ?? "Alert condition triggered by {NamespacedAlertTitle}"),
            properties);

        _appRunner.Invoke(notificationChannel.NotificationAppInstanceId, notificationEvent, notificationChannel.NotificationAppSettingOverrides);
    }

    /// <summary>
    /// Each row passed out by Flatten becomes an object array, with UTC DateTime cells turned into
    /// strings; the result is an array of those rows.
    /// </summary>
    static object BuildResultsTable(QueryResult results)
    {
        var resultRows = new List<object[]>();

        results.Flatten(cells =>
        {
            resultRows.Add(cells.Select(FormatUtcDateCell).ToArray());
        });

        return resultRows.ToArray();
    }

    /// <summary>
    /// Zero components are dropped and a count of 1 stays singular, so 1 day, 2 hours, 0 minutes
    /// and 30 seconds gives "1 day, 2 hours, 30 seconds". Milliseconds are ignored, and
    /// TimeSpan.Zero gives an empty string.
    /// </summary>
    internal static string DescribeTimeGrouping(TimeSpan measurementWindow)
    {
        string DescribeOptional(int? value, string unit) =>
            value is null or 0 ?
                "" :
                value.Value == 1 ? $"{value} {unit}" : $"{value} {unit}s";

        var timeGroupingDescriptionParts = new List<string>
        {
            DescribeOptional(measurementWindow.Days, "day"),
            DescribeOptional(measurementWindow.Hours, "hour"),
            DescribeOptional(measurementWindow.Minutes, "minute"),
            DescribeOptional(measurementWindow.Seconds, "second")
        };

        return string.Join(", ", timeGroupingDescriptionParts.Where(unit => !string.IsNullOrEmpty(unit)));
    }

    /// <summary>
    /// Only DateTime values of UTC kind are converted; Local or Unspecified dates and all other
    /// values are returned unchanged.
    /// </summary>
    internal static object? FormatUtcDateCell(object? cell)
    {
        if (cell is DateTime asDateTime && asDateTime.Kind == DateTimeKind.Utc)
            return asDateTime.ToString("o");

        return cell;
    }

}
