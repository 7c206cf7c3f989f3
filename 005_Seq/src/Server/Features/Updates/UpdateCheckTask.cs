/*
 * Server task that logs environment and uptime details, then runs the product update check and
 * blocks until that check is finished.
 */
using System.Threading;
using Seq.Diagnostics;
using Seq.Diagnostics.Logging;
using Seq.Server.Tasks;

namespace Seq.Server.Features.Updates;

[ServerTask("Seq update availability check", 82800000)]
class UpdateCheckTask : IServerTask
{
    readonly UpdateChecker _checker;
    readonly UptimeTracker _uptimeTracker;

    public UpdateCheckTask(UptimeTracker uptimeTracker, UpdateChecker checker)
    {
        _checker = checker;
        _uptimeTracker = uptimeTracker;
    }
    
    public void Execute(CancellationToken cancel)
    {
        EnvironmentInformationWriter.WriteEnvironmentInformation();
        _uptimeTracker.WriteUptime();
        // Wait with the token stops blocking when the task is cancelled and throws
        // OperationCanceledException. The check itself logs its own errors and does not rethrow
        // them.
        _checker.CheckNow(cancel).Wait(cancel);
    }
}
