using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Seq.Util.Collections;
using Serilog.Events;

namespace Seq.Data.Dashboarding.Legacy;

/// <summary>
/// A saved event detection definition.
/// </summary>
[Obsolete("For migration only")]
public class DashboardAlert
{
    /// <summary>
    /// The setters validate, so an empty id, condition or target instance, or a zero window, throws
    /// when assigned.
    /// </summary>
    string _expression;
    string _id;

    string _notificationAppInstanceId;
    /// <summary>
    /// Starts empty so that a default-constructed alert also has a non-null dictionary.
    /// </summary>
    Dictionary<string, string> _notificationAppSettingOverrides = new();

    string _title;

    TimeSpan _window;
    TimeSpan _stabilizationWindow;
    TimeSpan _suppressionTime;

    /// <summary>
    /// Construct an alert.
    /// </summary>
    public DashboardAlert() {}

    /// <summary>
    /// Construct an alert.
    /// </summary>
    /// <param name="id">The unique alert id.</param>
    /// <param name="condition">A boolean expression defining when the alert is active.</param>
    /// <param name="title">A human-readable title for the alert.</param>
    /// <param name="measurementWindow">The window in which to evaluate the condition.</param>
    /// <param name="stabilizationWindow">The duration to wait before datapoints are considered for processing.</param>
    public DashboardAlert(string id, string condition, string title, TimeSpan measurementWindow, TimeSpan stabilizationWindow, string notificationAppInstanceId)
    {
        // Each setter checks only its own value, so order doesn't matter. SuppressionTime starts
        // at zero and Level at Warning. Title alone may be null or blank.
        Id = id;
        Condition = condition;
        Title = title;
        MeasurementWindow = measurementWindow;
        StabilizationWindow = stabilizationWindow;
        SuppressionTime = TimeSpan.Zero;
        Level = LogEventLevel.Warning;
        NotificationAppInstanceId = notificationAppInstanceId;
    }

    /// <summary>
    /// A unique id for the alert.
    /// </summary>
    public string Id
    {
        get { return _id; }
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("An id is required.");
            _id = value;
        }
    }

    /// <summary>
    /// A boolean expression which causes the alert to be active when true.
    /// </summary>
    public string Condition
    {
        get { return _expression; }
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("An expression is required.");
            _expression = value;
        }
    }

    /// <summary>
    /// Distinguishes the alert in lists, event filters, etc.
    /// </summary>
    public string Title
    {
        get { return _title; }
        set { _title = value; }
    }

    /// <summary>
    /// The duration of the measurement window.
    /// </summary>
    public TimeSpan MeasurementWindow
    {
        get { return _window; }
        set
        {
            // Zero is rejected along with negatives, unlike SuppressionTime.
            if (value <= TimeSpan.Zero)
                throw new ArgumentException("A positive, nonzero measurement window is required.");
            _window = value;
        }
    }

    /// <summary>
    /// The duration of the stabilization window.
    /// </summary>
    public TimeSpan StabilizationWindow
    {
        get { return _stabilizationWindow; }
        set
        {
            // Zero throws here too; both windows must be strictly positive.
            if (value <= TimeSpan.Zero)
                throw new ArgumentException("A positive, nonzero stabilization window is required.");
            _stabilizationWindow = value;
        }
    }

    /// <summary>
    /// The duration to wait before triggering another notification if the alert remains active.
    /// </summary>
    public TimeSpan SuppressionTime
    {
        get => _suppressionTime;
        set
        {
            // Zero is allowed and, by the description above, means no wait before notifying again.
            if (value < TimeSpan.Zero)
                throw new ArgumentException("A non-negative suppression time is required.");
            _suppressionTime = value;
        }
    }

    /// <summary>
    /// When active, the alert will create events at this level.
    /// </summary>
    public LogEventLevel Level { get; set; }

    /// <summary>
    /// Identifies the target app instance to invoke when the alert becomes active.
    /// </summary>
    public string NotificationAppInstanceId
    {
        get { return _notificationAppInstanceId; }
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A target app instance is required.");

            _notificationAppInstanceId = value;
        }
    }

    /// <summary>
    /// App setting values to apply when calling the target instance.
    /// </summary>
    public Dictionary<string, string> NotificationAppSettingOverrides
    {
        get => _notificationAppSettingOverrides;
        // Null is replaced by an empty dictionary, so the getter never returns null.
        set => _notificationAppSettingOverrides = value?.Copy() ?? new Dictionary<string, string>();
    }
}
