using Seq.Migration.Engines;

namespace Seq.Migration;

public static class ExtentMergeTool
{
    const string Ext =
#if WINDOWS
        ".exe";
#else
        "";
#endif

    // Locate the `flaretl.exe` or `flaretl` executable associated with the storage library assembly
    static string GetFlareToolsExecutablePath()
    {
        // Why not just `BaseDirectory`? Not all deploys put executables in the same directory. For example, when
        // running inside `dotnet test`, the base directory is a child of the solution root.
        return Path.GetFullPath(
            Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(typeof(ExtentMergeTool).Assembly.Location)) ?? ".",
                "Native", $"flaretl{Ext}"));
    }

    public static void Merge(string source, string destination, bool deleteSourceDirectory)
    {
        var exePath = GetFlareToolsExecutablePath();
        if (!File.Exists(exePath))
            throw new InvalidOperationException($"File `{exePath}` does not exist.");

        var commandLine = $"merge \"{destination}\" --source=\"{source}\"";

        var exitCode = Flare.Internal.OS.CaptiveProcess.Run(
            exePath,
            commandLine,
            out var stdout,
            out var stderr,
            null);

        if (exitCode != 0)
        {
            Serilog.Log.Error(
                "Extent merge operation `{CommandLine}` with exit code {ExitCode}; output: {Stdout}{Stderr}",
                exePath + " " + commandLine,
                exitCode,
                stdout,
                stderr);

            throw new Exception("Extent merge operation failed.");
        }

        if (deleteSourceDirectory)
        {
            var directory = Path.GetDirectoryName(source)
                            ?? throw new InvalidOperationException("The source path does not include directory information.");

            Serilog.Log.Information("Deleting merged extent {SourceDirectory}", directory);

            Directory.Delete(directory, true);
        }

        Serilog.Log.Information("Extent successfully merged");
    }
}
