/*
 * Holds one alert's check state and occurrence history as a metastore document. Its id is built
 * from the alert's own id, so the activity id can be computed directly from the alert id without a
 * lookup.
 */
using System;
using System.Collections.Generic;
using Seq.Metastore;
using Seq.Metastore.Documents;

namespace Seq.Data.Alerting;

public class AlertActivity : Document 
{
    public const int RetainedRecentOccurrences = 5;

    public AlertActivity(string alertId)
    {
        AlertId = alertId;
    }

    public static string ActivityIdForAlert(string alertId)
    {
        if (string.IsNullOrWhiteSpace(alertId))
            throw new ArgumentException("The alert must have been assigned an `Id`.");

        // Replaces the Alert id prefix with the AlertActivity prefix by dropping as many leading
        // characters as the Alert prefix is long, so an id shorter than that prefix makes
        // Substring throw.
        return MetastoreDocument.GetIdPrefix<AlertActivity>() + alertId.Substring(MetastoreDocument.GetIdPrefix<Alert>().Length);
    }

    public string AlertId { get; }

    public DateTime? LastCheck { get; set; }

    public bool LastCheckTriggered { get; set; }

    public DateTime? SuppressedUntil { get; set; }

    public string[]? LastCheckFailures { get; set; }

    public int TotalOccurrences { get; set; }

    public List<AlertOccurrence> RecentOccurrences { get; } = new();

    public List<AlertOccurrenceRange> RecentOccurrenceRanges { get; } = new();

    public DateTime? LastEarlierOccurrence { get; set; }
}
