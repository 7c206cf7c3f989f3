/*
 * Starts this instance's installed service by name with sc.exe start.
 */
using System.IO;
using Seq.Cli.Platform;

namespace Seq.Cli.Service;

[Command("service", "start", "Start the Windows service")]
class StartCommand : ServiceCommand
{
    protected override int RunService(TextWriter cout)
    {
        return RunServiceControl($"start \"{ServiceName}\"", cout);
    }
}
