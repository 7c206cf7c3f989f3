/*
 * Holds the stored configuration of one app instance: which app it runs (by id), its title, its
 * settings, its input signal expression and its delivery limits. Validating setters reject a blank
 * title or app id and a channel capacity or events-per-window count below 1, throwing before the
 * field changes. Both constructors set a channel capacity of 10000 and allow one event per
 * suppression window, but only the titled constructor creates the Settings dictionary. IsBuffered
 * is derived from ArrivalWindow and kept out of JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Signals.Expressions;

namespace Seq.Server.Data.Documents.Apps
{
    public class AppInstance : Document
    {
        public const int DefaultChannelCapacity = 10000;

        string _title;
        string _appId;
        int _channelCapacity;
        int _eventsPerSuppressionWindow;

        List<string> _invocationOverridableSettings = new List<string>();

        [Obsolete("Persistence constructor")]
        public AppInstance()
        {
            // Without these assignments the fields would stay 0, a value both setters themselves
            // reject.
            ChannelCapacity = DefaultChannelCapacity;
            EventsPerSuppressionWindow = 1;
        }

        public AppInstance(string title, string appId)
        {
            Title = title;
            AppId = appId;
            // Settings starts empty only here; the parameterless constructor leaves it null.
            Settings = new Dictionary<string, string>();
            ChannelCapacity = DefaultChannelCapacity;
            EventsPerSuppressionWindow = 1;
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A title must be provided.");
                _title = value;
            }
        }

        public string AppId
        {
            get { return _appId; }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An app id must be provided.");
                _appId = value;
            }
        }

        public bool IsManualInputOnly { get; set; }

        [JsonConverter(typeof(SignalExpressionJsonConverter))]
        public SignalExpression InputSignalExpression { get; set; }

        public string BookmarkId { get; set; }
        public Dictionary<string, string> Settings { get; set; }
        public TimeSpan? ArrivalWindow { get; set; }
        public string Filter { get; set; }
        public bool DisallowManualInput { get; set; }

        public List<string> InvocationOverridableSettings
        {
            get { return _invocationOverridableSettings; }
            // Assigning null stores a fresh empty list, so together with the field initializer the
            // getter never returns null.
            set { _invocationOverridableSettings = value ?? new List<string>(); }
        }

        public int ChannelCapacity
        {
            get { return _channelCapacity; }
            set
            {
                // 0 and negative values throw; 1 is the smallest capacity accepted.
                if (value <= 0) throw new ArgumentOutOfRangeException("value", "The channel capacity must be at least 1.");
                _channelCapacity = value;
            }
        }

        public TimeSpan SuppressionTime { get; set; }

        public int EventsPerSuppressionWindow
        {
            get { return _eventsPerSuppressionWindow; }
            set
            {
                if (value < 1) throw new ArgumentOutOfRangeException("value", "At least one event must be allowed within the suppression window.");
                _eventsPerSuppressionWindow = value;
            }
        }

        /// <summary>
        /// True exactly when an arrival window is set; because it is computed, JsonIgnore keeps it
        /// out of the stored document.
        /// </summary>
        [JsonIgnore]
        public bool IsBuffered { get { return ArrivalWindow.HasValue; } }
    }
}
