/*
 * Runs the app update check as a server task every 75,600,000 ms (21 × 3600 × 1000, or 21 hours),
 * blocking until PackageUpdateChecker.CheckNow completes or the token is cancelled.
 */
using System.Threading;
using Seq.Server.Tasks;

namespace Seq.Server.Features.Updates;

[ServerTask("App update availability check", 21 * 3600 * 1000, true, false)]
class PackageUpdateCheck : IServerTask
{
    readonly PackageUpdateChecker _checker;

    public PackageUpdateCheck(PackageUpdateChecker checker)
    {
        _checker = checker;
    }

    public void Execute(CancellationToken cancel)
    {
        _checker.CheckNow().Wait(cancel);
    }
}
