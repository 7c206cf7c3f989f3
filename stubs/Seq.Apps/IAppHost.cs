// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): what a reactor is attached to.
using Serilog;

namespace Seq.Apps;

public interface IAppHost
{
    App App { get; }
    Host Host { get; }
    ILogger Logger { get; }
    string StoragePath { get; }
}
