/*
 * Holds the legacy shape of an alert attached to a dashboard, used only while migrating old
 * documents. Its setters validate: id, condition and notification app instance id must be
 * non-blank, the measurement and stabilization windows must be positive, and the suppression time
 * must not be negative; Title accepts anything. The parameterless constructor sets nothing, so a
 * deserialized object meets these rules only for properties that were actually assigned. The full
 * constructor also sets SuppressionTime to zero and Level to Error.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using Seq.Server.Util;

namespace Seq.Server.Data.Dashboarding.Legacy;

// Used during migration only.
[Obsolete("For migration only")]
public class DashboardAlert
{
    /// <summary>
    /// These strings stay null until set through their properties; the Condition property is backed
    /// by _expression.
    /// </summary>
    string _expression, _id, _notificationAppInstanceId, _title;
    TimeSpan _window, _stabilizationWindow, _suppressionTime;
    /// <summary>
    /// Starts empty so NotificationAppSettingOverrides is never null, even when it is never
    /// assigned.
    /// </summary>
    Dictionary<string, string> _notificationAppSettingOverrides = new Dictionary<string, string>();

    public DashboardAlert(){}

    public DashboardAlert(
        string id,
        string condition,
        string title,
        TimeSpan measurementWindow,
        TimeSpan stabilizationWindow,
        string notificationAppInstanceId)
    {
        Id = id;
        Condition = condition;
        Title = title;
        MeasurementWindow = measurementWindow;
        StabilizationWindow = stabilizationWindow;
        // Zero passes the non-negative check, so a new alert has no suppression.
        SuppressionTime = TimeSpan.Zero;
        Level = LogEventLevel.Error;
        NotificationAppInstanceId = notificationAppInstanceId;
    }

    public string Id
    {
        get { return _id; }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An id is required.");
            _id = value;
        }
    }
    
    public string Condition
    {
        get { return _expression; }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An expression is required.");
            _expression = value;
        }
    }

    public string Title
    {
        get { return _title; }
        set { _title = value; }
    }

    public TimeSpan MeasurementWindow
    {
        get { return _window; }
        set
        {
            // For example, TimeSpan.Zero throws, while one second is accepted.
            if (value <= TimeSpan.Zero)
                throw new ArgumentException("A positive, nonzero measurement window is required.");
            _window = value;
        }
    }

    public TimeSpan StabilizationWindow
    {
        get { return _stabilizationWindow; }
        set
        {
            if (value <= TimeSpan.Zero)
                throw new ArgumentException("A positive, nonzero stabilization window is required.");
            _stabilizationWindow = value;
        }
    }

    public TimeSpan SuppressionTime
    {
        get { return _suppressionTime; }
        set
        {
            // Unlike the two windows, zero is accepted here.
            if (value < TimeSpan.Zero)
                throw new ArgumentException("A non-negative suppression time is required.");
            _suppressionTime = value;
        }
    }

    public LogEventLevel Level { get; set; }

    public string NotificationAppInstanceId
    {
        get { return _notificationAppInstanceId; }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A target app instance is required.");
            _notificationAppInstanceId = value;
        }
    }

    public Dictionary<string, string> NotificationAppSettingOverrides
    {
        get { return _notificationAppSettingOverrides; }
        set {
            // Assigning null stores a new empty dictionary; any other value is passed through Copy
            // before it is kept.
            _notificationAppSettingOverrides = value?.Copy() ?? new Dictionary<string, string>();
        }
    }
}
