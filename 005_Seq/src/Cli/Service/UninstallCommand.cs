/*
 * Removes this instance's service registration by name with sc.exe delete.
 */
using System.IO;
using Seq.Cli.Platform;

namespace Seq.Cli.Service;

[Command("service", "uninstall", "Remove the Windows service")]
class UninstallCommand : ServiceCommand
{
    protected override int RunService(TextWriter cout)
    {
        return RunServiceControl($"delete \"{ServiceName}\"", cout);
    }
}
