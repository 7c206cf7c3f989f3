/*
 * Holds the definition of a monitoring alert: a condition expression, a measurement window, a
 * stabilization window, an optional suppression time, a level and a notification app instance with
 * per-alert setting overrides. Each validated property setter throws ArgumentException on bad
 * input, so an Alert built through the full constructor always has a non-blank id, condition and
 * app instance id, two strictly positive windows and a non-negative suppression time. The
 * parameterless constructor bypasses these setters and leaves the fields unset until each property
 * is assigned.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Util;
using Serilog.Events;

namespace Seq.Server.Data.Documents.Monitoring
{
    public class Alert
    {
        /// <summary>
        /// Backing field for Condition, not for any property named Expression.
        /// </summary>
        string _expression;
        string _id;
        string _notificationAppInstanceId;
        TimeSpan _window;
        TimeSpan _stabilizationWindow;
        TimeSpan _suppressionTime;

        /// <summary>
        /// Runs no setters, so the strings stay null and the windows TimeSpan.Zero, which the
        /// window setters themselves would reject.
        /// </summary>
        [System.Obsolete("Persistence constructor")]
        public Alert()
        {
        }
        
        /// <summary>
        /// Setters run in order, so a blank id throws before the condition is checked;
        /// SuppressionTime and Level are not parameters and start as zero and Error.
        /// </summary>
        public Alert(string id, string condition, TimeSpan measurementWindow, TimeSpan stabilizationWindow, string notificationAppInstanceId)
        {
            Id = id;
            Condition = condition;
            MeasurementWindow = measurementWindow;
            StabilizationWindow = stabilizationWindow;
            SuppressionTime = TimeSpan.Zero;
            Level = LogEventLevel.Error;
            NotificationAppInstanceId = notificationAppInstanceId;
        }

        public string Id
        {
            get => _id;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An id is required.");
                _id = value;
            }
        }

        public string Condition
        {
            get => _expression;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An expression is required.");
                _expression = value;
            }
        }

        /// <summary>
        /// Zero is rejected here, so TimeSpan.Zero throws while a one-tick span is accepted.
        /// </summary>
        public TimeSpan MeasurementWindow
        {
            get => _window;
            set
            {
                if (value <= TimeSpan.Zero) throw new ArgumentException("A positive, nonzero measurement window is required.");
                _window = value;
            }
        }

        public TimeSpan StabilizationWindow
        {
            get => _stabilizationWindow;
            set
            {
                if (value <= TimeSpan.Zero) throw new ArgumentException("A positive, nonzero stabilization window is required.");
                _stabilizationWindow = value;
            }
        }

        /// <summary>
        /// Unlike the two windows, zero is allowed and is the value the full constructor assigns.
        /// </summary>
        public TimeSpan SuppressionTime
        {
            get => _suppressionTime;
            set
            {
                if (value < TimeSpan.Zero) throw new ArgumentException("A non-negative suppression time is required.");
                _suppressionTime = value;
            }
        }

        public LogEventLevel Level { get; set; }

        public string NotificationAppInstanceId
        {
            get => _notificationAppInstanceId;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A target app instance is required.");
                _notificationAppInstanceId = value;
            }
        }

        /// <summary>
        /// Initialized here so the getter returns a dictionary even when the setter is never
        /// called.
        /// </summary>
        Dictionary<string, string> _notificationAppSettingOverrides = new Dictionary<string, string>();

        public Dictionary<string, string> NotificationAppSettingOverrides
        {
            get => _notificationAppSettingOverrides;
            // A null argument, or a null result from Copy, is replaced by a new empty dictionary,
            // so the getter never returns null.
            set => _notificationAppSettingOverrides = value?.Copy() ?? new Dictionary<string, string>();
        }
    }
}
