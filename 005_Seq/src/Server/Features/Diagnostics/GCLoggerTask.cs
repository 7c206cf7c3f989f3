/*
 * Runs as a server task that has GCLogger log how many generation 2 collections occurred since its
 * previous check.
 */
using Seq.Server.Tasks;

namespace Seq.Server.Features.Diagnostics;

[ServerTask("Garbage Collection Logger", 60000, false)]
class GCLoggerTask : IServerTask
{
    readonly GCLogger _gcLogger;

    public GCLoggerTask(GCLogger gcLogger)
    {
        _gcLogger = gcLogger ?? throw new ArgumentNullException(nameof(gcLogger));
    }

    public void Execute(CancellationToken cancel)
    {
        _gcLogger.CheckNow();
    }
}
