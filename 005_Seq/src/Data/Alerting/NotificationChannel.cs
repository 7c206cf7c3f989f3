/*
 * Holds an alert's notification target and per-channel options. Its two identifiers are fixed at
 * construction and may not be null, while the rest are mutable. Clone gives a copy whose override
 * dictionary is separate, so later changes to either copy don't leak into the other.
 */
using System;
using System.Collections.Generic;
using Seq.Metastore.Documents;

namespace Seq.Data.Alerting;

/// <summary>
/// Where an alert sends its notifications: an app instance, with the alert's own message and
/// app setting overrides.
/// </summary>
public class NotificationChannel
{
    public NotificationChannel(string id, string notificationAppInstanceId)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        NotificationAppInstanceId = notificationAppInstanceId ?? throw new ArgumentNullException(nameof(notificationAppInstanceId));
    }

    public string Id { get; }

    public string NotificationAppInstanceId { get; }

    public string? NotificationMessage { get; set; }

    public bool IncludeContributingEvents { get; set; }

    public int? IncludedContributingEventLimit { get; set; }

    public Dictionary<string, string> NotificationAppSettingOverrides { get; } = new();

    /// <summary>
    /// The id is the metastore prefix for this type followed by a GUID in "n" format, which is 32
    /// hex digits with no hyphens.
    /// </summary>
    public static string NewId()
    {
        return MetastoreDocument.GetIdPrefix<NotificationChannel>() + Guid.NewGuid().ToString("n");
    }

    public NotificationChannel Clone()
    {
        var clone = new NotificationChannel(Id, NotificationAppInstanceId)
        {
            NotificationMessage = NotificationMessage,
            IncludeContributingEvents = IncludeContributingEvents,
            IncludedContributingEventLimit = IncludedContributingEventLimit
        };
        // Entries are copied one by one into the clone's own dictionary, because that property has
        // no setter and can't be replaced.
        foreach (var (key, value) in NotificationAppSettingOverrides)
            clone.NotificationAppSettingOverrides.Add(key, value);
        return clone;
    }
}
