using System.Diagnostics;

namespace Seq.Tests.Cli;

/// <summary>
/// Runs the program's executable, as built beside the tests, with the given arguments.
/// </summary>
static class SeqCli
{
    public static (int ExitCode, string Output) Run(params string[] args) => RunIn("", args);

    public static (int ExitCode, string Output) RunIn(string workingDirectory, params string[] args) => RunIn(workingDirectory, "", args);

    /// <summary>
    /// As Run, with the given text on standard input.
    /// </summary>
    public static (int ExitCode, string Output) RunWithInput(string input, params string[] args) => RunIn("", input, args);

    static (int ExitCode, string Output) RunIn(string workingDirectory, string input, string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = workingDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Seq.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);

        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
