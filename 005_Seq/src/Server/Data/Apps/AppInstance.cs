/*
 * Stores one configured instance of a hosted app: its title, the id of the app it belongs to, its
 * settings and input settings, and how events reach it, either streamed through a signal
 * expression or by direct invocation. Title, AppId and EventsPerSuppressionWindow check their
 * values on set. Both constructors set EventsPerSuppressionWindow to 1, so it starts valid even
 * when stored JSON leaves it out. IsBuffered is derived from ArrivalWindow and is not serialized.
 */
using Newtonsoft.Json;
using Seq.Server.Data.Inputs;
using Seq.Server.Data.Signals.Expressions;

namespace Seq.Server.Data.Apps;

public class AppInstance : Document
{
    string? _title, _appId;
    int _eventsPerSuppressionWindow;
    /// <summary>
    /// Starts as an empty list, and the setter turns null into a new empty list, so
    /// InvocationOverridableSettings never returns null.
    /// </summary>
    List<string>? _invocationOverridableSettings = new List<string>();
    
    [Obsolete("Persistence constructor")]
    public AppInstance()
    {
        // Without this line the backing field would stay 0, below the allowed minimum, whenever
        // the stored document has no value for it.
        EventsPerSuppressionWindow = 1;
    }
    
    public AppInstance(string title, string appId)
    {
        Title = title;
        AppId = appId;
        Settings = new Dictionary<string, string>();
        EventsPerSuppressionWindow = 1;
        InputSettings = new InputSettings();
    }

    public string Title
    {
        get
        {
            return _title!;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A title must be provided.");
            _title = value;
        }
    }

    public string AppId
    {
        get
        {
            return _appId!;
        }
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An app id must be provided.");
            _appId = value;
        }
    }

    public bool AcceptStreamedEvents { get; set; }
    
    public bool AcceptDirectInvocation { get; set; }
    
    public SignalExpression? StreamedSignalExpression { get; set; }

    public string? BookmarkId { get; set; }

    public Dictionary<string, string> Settings { get; set; } = null!;

    public TimeSpan? ArrivalWindow { get; set; }

    public List<string> InvocationOverridableSettings
    {
        get
        {
            return _invocationOverridableSettings!;
        }
        set
        {
            _invocationOverridableSettings = value ?? new List<string>();
        }
    }

    public TimeSpan SuppressionTime { get; set; }

    public int EventsPerSuppressionWindow
    {
        get
        {
            return _eventsPerSuppressionWindow;
        }
        set
        {
            // For example, 0 or -1 throws, while 1 allows a single event per window.
            if (value < 1) throw new ArgumentOutOfRangeException(nameof(value), "At least one event must be allowed within the suppression window.");
            _eventsPerSuppressionWindow = value;
        }
    }

    [JsonIgnore]
    public bool IsBuffered => ArrivalWindow.HasValue;

    public InputSettings InputSettings { get; set; }
}
