// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): the level of a log event handed to an app.
namespace Seq.Apps.LogEvents;

public enum LogEventLevel
{
    Verbose,
    Debug,
    Information,
    Warning,
    Error,
    Fatal
}
