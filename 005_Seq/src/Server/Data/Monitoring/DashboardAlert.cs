/*
 * Holds one alert definition: an id, a condition expression, a title, measurement and
 * stabilization windows, a suppression time, a level, a target notification app instance and
 * setting overrides. The property setters throw ArgumentException for blank strings and
 * out-of-range time spans. The main constructor assigns through those setters, so its arguments
 * are checked too. The parameterless constructor assigns nothing, leaving strings null and spans
 * zero until a persistence layer sets the properties.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Util;
using Superpower;

namespace Seq.Server.Data.Monitoring
{
    public class DashboardAlert
    {
        string _expression, _id, _notificationAppInstanceId, _title;
        TimeSpan _window, _stabilizationWindow, _suppressionTime;

        /// <summary>
        /// Starts empty so overrides can be added without assigning a dictionary first, and the
        /// setter below never stores null.
        /// </summary>
        Dictionary<string, string> _notificationAppSettingOverrides = new Dictionary<string, string>();

        /// <summary>
        /// Marked obsolete so direct calls in code raise a compiler warning; it bypasses every
        /// setter check.
        /// </summary>
        [Obsolete("Persistence constructor")]
        public DashboardAlert()
        {
        }

        /// <summary>
        /// A blank id, condition or app instance, or a zero or negative window, throws here.
        /// SuppressionTime starts at zero and Level starts at Warning.
        /// </summary>
        public DashboardAlert(string id, string condition, string title, TimeSpan measurementWindow, TimeSpan stabilizationWindow, string notificationAppInstanceId)
        {
            Id = id;
            Condition = condition;
            Title = title;
            MeasurementWindow = measurementWindow;
            StabilizationWindow = stabilizationWindow;
            SuppressionTime = TimeSpan.Zero;
            Level = Serilog.Events.LogEventLevel.Warning;
            NotificationAppInstanceId = notificationAppInstanceId;
        }

        public string Id
        {
            get => _id;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("An id is required.");

                _id = value;
            }
        }

        public string Condition
        {
            get => _expression;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("An expression is required.");

                _expression = value;
            }
        }

        public string Title
        {
            get => _title;
            set => _title = value;
        }

        public TimeSpan MeasurementWindow
        {
            get => _window;
            set
            {
                // Zero is rejected as well as negative spans; SuppressionTime below differs by
                // allowing zero.
                if (value <= TimeSpan.Zero)
                    throw new ArgumentException("A positive, nonzero measurement window is required.");

                _window = value;
            }
        }

        public TimeSpan StabilizationWindow
        {
            get => _stabilizationWindow;
            set
            {
                if (value <= TimeSpan.Zero)
                    throw new ArgumentException("A positive, nonzero stabilization window is required.");

                _stabilizationWindow = value;
            }
        }

        public TimeSpan SuppressionTime
        {
            get => _suppressionTime;
            set
            {
                // Zero passes this check, and it is the value the constructor assigns.
                if (value < TimeSpan.Zero)
                    throw new ArgumentException("A non-negative suppression time is required.");

                _suppressionTime = value;
            }
        }

        public Serilog.Events.LogEventLevel Level { get; set; }

        public string NotificationAppInstanceId
        {
            get => _notificationAppInstanceId;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("A target app instance is required.");

                _notificationAppInstanceId = value;
            }
        }

        public Dictionary<string, string> NotificationAppSettingOverrides
        {
            get => _notificationAppSettingOverrides;
            // Assigning null stores a new empty dictionary, so the getter never returns null;
            // otherwise the result of Copy on the given dictionary is stored.
            set => _notificationAppSettingOverrides = value?.Copy() ?? new Dictionary<string, string>();
        }
    }
}
