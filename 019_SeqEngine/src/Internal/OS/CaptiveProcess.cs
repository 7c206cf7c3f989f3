using System.Diagnostics;
using System.Text;

namespace Seq.Engine.Internal.OS;

/// <summary>
/// Utility class to launch a executable as a captive process.
/// </summary>
public class CaptiveProcess
{
    /// <summary>
    /// Run the specified executable as a captive process, capturing its output.
    /// </summary>
    public static int Run(
        string fullExePath,
        string args,
        out string stdout,
        out string stderr,
        string? workingDirectory = null)
    {
        var stdoutBuilder = new StringBuilder();
        var stderrBuilder = new StringBuilder();

        // Each captured line gets a newline appended, so non-empty output always ends with one.
        var result = Run(
            fullExePath,
            args,
            o => stdoutBuilder.AppendLine(o),
            e => stderrBuilder.AppendLine(e),
            workingDirectory: workingDirectory);

        stdout = stdoutBuilder.ToString();
        stderr = stderrBuilder.ToString();
        return result;
    }

    /// <summary>
    /// Run the specified executable as a captive process, forwarding its output to the supplied callbacks.
    /// </summary>
    public static int Run(
        string fullExePath,
        string? args = null,
        Action<string>? writeStdout = null,
        Action<string>? writeStderr = null,
        string? workingDirectory = null,
        bool elevated = false)
    {
        if (fullExePath == null)
            throw new ArgumentNullException(nameof(fullExePath));

        // Null callbacks become no-ops so the event handlers below never have to check for null.
        args ??= "";
        writeStdout ??= _ => { };
        writeStderr ??= _ => { };

        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            ErrorDialog = false,

            FileName = fullExePath,
            Arguments = args
        };

        if (!string.IsNullOrEmpty(workingDirectory))
            psi.WorkingDirectory = workingDirectory;

        if (elevated)
        {
            // The verb is only honoured through the shell, which cannot be combined with redirection.
            psi.Verb = "runas";
            psi.UseShellExecute = true;
            psi.RedirectStandardInput = false;
            psi.RedirectStandardError = false;
            psi.RedirectStandardOutput = false;
        }

        using var process = Process.Start(psi);

        // Use the new manual reset event, combined with the .Set in the events to make sure we
        // keep reading output until the process dies.
        using var outputComplete = new ManualResetEvent(false);
        using var errorComplete = new ManualResetEvent(false);

        if (process == null)
            throw new InvalidOperationException("The process did not start.");

        // Output of an elevated process cannot be captured.
        if (elevated)
        {
            process.WaitForExit();
            return process.ExitCode;
        }

        // We want to read the output until the exe terminates, so close the input.
        process.StandardInput.Close();

        // If the data is null, set the event and don't forward on.
        process.OutputDataReceived += (_, e) =>
        {
            // A null Data value marks the end of the stream; only after it can every line be known
            // to have been delivered.
            if (e.Data == null)
                outputComplete.Set();
            else
                writeStdout(e.Data);
        };
        process.BeginOutputReadLine();

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null)
                errorComplete.Set();
            else
                writeStderr(e.Data);
        };
        process.BeginErrorReadLine();

        // WaitForExit alone can return before the asynchronous readers have passed on their last
        // lines, hence the two waits below.
        process.WaitForExit();

        // Insist on all our captured data being logged.
        outputComplete.WaitOne();
        errorComplete.WaitOne();

        // The callbacks run on reader threads and may have run at the same time as each other.
        return process.ExitCode;
    }
}
