// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): a log event in the form that older apps receive.
namespace Seq.Apps.LogEvents;

public class LogEventData
{
    public string? Id { get; set; }
    public LogEventLevel Level { get; set; }
    public DateTimeOffset LocalTimestamp { get; set; }
    public string? MessageTemplate { get; set; }
    public string? RenderedMessage { get; set; }
    public string? Exception { get; set; }
    public IReadOnlyDictionary<string, object>? Properties { get; set; }
}
