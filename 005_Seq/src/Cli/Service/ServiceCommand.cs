/*
 * Base class for the service subcommands. It enables the instance-name option and derives the
 * Windows service name from it. On Windows it runs the subclass's RunService, which passes
 * arguments to sc.exe through RunServiceControl.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;

namespace Seq.Cli.Service;

/// <summary>
/// Instances run as Windows services named `Seq`, or `Seq (name)` for a named instance. Other
/// platforms have no such service manager.
/// </summary>
abstract class ServiceCommand : Command
{
    protected ServiceCommand()
    {
        InstanceName = Enable<InstanceNameFeature>();
    }

    protected InstanceNameFeature InstanceName { get; }

    protected string ServiceName => InstanceName.HasValue ? $"Seq ({InstanceName.InstanceName})" : "Seq";

    /// <summary>
    /// Returns 1 on platforms other than Windows. It also returns 1 when RunService throws, after
    /// writing the exception message to the output, so the exception does not escape.
    /// </summary>
    protected override int Run(TextWriter cout)
    {
        if (!OperatingSystem.IsWindows())
        {
            cout.WriteLine("This platform has no service manager that Seq can install itself into; run the server with `seq run` instead.");
            return 1;
        }

        try
        {
            return RunService(cout);
        }
        catch (Exception ex)
        {
            cout.WriteLine($"Could not control the `{ServiceName}` service: {ex.Message}");
            return 1;
        }
    }

    protected abstract int RunService(TextWriter cout);

    protected static int RunServiceControl(string args, TextWriter cout)
    {
        // Both output callbacks write to cout, and the result of the run is returned as the
        // command's exit code.
        return Seq.Engine.Internal.OS.CaptiveProcess.Run("sc.exe", args, cout.WriteLine, cout.WriteLine);
    }
}
