using System;
using System.Collections.Generic;
using Seq.Data.Inputs;
using Seq.Data.Signals.Expressions;
using Seq.Metastore;

namespace Seq.Data.Apps;

public class AppInstance : Document
{
    string _title;
    string _appId;
    int _eventsPerSuppressionWindow;
    List<string> _invocationOverridableSettings = [];

    /// <summary>
    /// Leaves Settings, InputSettings and StreamedSignalExpression null unless stored values are
    /// assigned.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public AppInstance()
    {
        // The field would otherwise be 0, which the setter rejects; 1 is the smallest valid value.
        EventsPerSuppressionWindow = 1;
    }

    public AppInstance(string title, string appId)
    {
        Title = title;
        AppId = appId;
        Settings = [];
        EventsPerSuppressionWindow = 1;
        InputSettings = new InputSettings();
    }

    public bool AcceptStreamedEvents { get; set; }

    public bool AcceptDirectInvocation { get; set; }

    /// <summary>
    /// Neither constructor sets this, so it starts null.
    /// </summary>
    public SignalExpression StreamedSignalExpression { get; set; }

    public string? BookmarkId { get; set; }

    public Dictionary<string, string> Settings { get; set; }

    /// <remarks>
    /// This needs to be serializable in JSON, hence the use of a `TimeSpan` rather than a more meaningful structure.
    /// </remarks>
    public TimeSpan SuppressionTime { get; set; }

    /// <remarks>
    /// Migration support requires these to be mutable.
    /// </remarks>
    public InputSettings InputSettings { get; set; }

    public string Title
    {
        get => _title;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A title must be provided.");
            _title = value;
        }
    }

    public string AppId
    {
        get { return _appId; }
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("An app id must be provided.");
            _appId = value;
        }
    }

    /// <summary>
    /// Names of settings that must be included when this app instance is invoked with a specific configuration. Usually
    /// specified in `AllowedValues` in the authoritative settings list.
    /// </summary>
    public List<string> InvocationOverridableSettings
    {
        get => _invocationOverridableSettings;
        // Null becomes an empty list, so the getter never returns null.
        set => _invocationOverridableSettings = value ?? [];
    }

    /// <summary>
    /// The number of events to wait for before inhibiting additional invocations until the window passes.
    /// </summary>
    public int EventsPerSuppressionWindow
    {
        get => _eventsPerSuppressionWindow;
        set
        {
            // Zero or negative throws. With 1, further invocations are held back after the first
            // event until the suppression window passes.
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), "At least one event must be allowed within the suppression window.");
            _eventsPerSuppressionWindow = value;
        }
    }
}
