/*
 * Stops this instance's installed service by name with sc.exe stop.
 */
using System.IO;
using Seq.Cli.Platform;

namespace Seq.Cli.Service;

[Command("service", "stop", "Stop the Windows service")]
class StopCommand : ServiceCommand
{
    protected override int RunService(TextWriter cout)
    {
        return RunServiceControl($"stop \"{ServiceName}\"", cout);
    }
}
