/*
 * Runs an executable without a shell or window, optionally feeding text to its standard input.
 * Each stdout and stderr line is handed to its callback as it arrives. The exit code is returned
 * only after the process has exited and both output streams have reported their end.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Seq.Administration.Util;

public static class CaptiveProcess
{
    public static int Run(string fullExePath, string? args = null, Action<string>? writeStdout = null, Action<string>? writeStderr = null, string? workingDirectory = null, string? stdin = null)
    {
        if (fullExePath == null) throw new ArgumentNullException(nameof(fullExePath));

        // Null arguments and writers are replaced with an empty string and no-op callbacks, so
        // later code needs no null checks.
        if (args == null)
            args = "";

        if (writeStdout == null)
            writeStdout = c => { };

        if (writeStderr == null)
            writeStderr = c => { };

        var captureStartInfo = new ProcessStartInfo {
            UseShellExecute = false,
            RedirectStandardInput = stdin != null,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            ErrorDialog = false,
            FileName = fullExePath,
            Arguments = args,
        };
        if (!string.IsNullOrEmpty(workingDirectory))
            captureStartInfo.WorkingDirectory = workingDirectory;

        using var proc = Process.Start(captureStartInfo)!;

        using var outputComplete = new ManualResetEvent(false);
        using var errorComplete = new ManualResetEvent(false);

        proc.OutputDataReceived += (o, e) => {
            // A null Data line marks end of stream and sets the event instead of reaching the
            // callback.
            if (e.Data == null)
            {
                outputComplete.Set();
            }
            else
            {
                writeStdout.Invoke(e.Data);
            }
        };

        // Handlers are attached before reading starts so no line is missed; the two streams are
        // read asynchronously, so the writers may be called from other threads.
        proc.BeginOutputReadLine();

        proc.ErrorDataReceived += (o, e) => {
            if (e.Data == null)
            {
                errorComplete.Set();
            }
            else
            {
                writeStderr.Invoke(e.Data);
            }
        };

        proc.BeginErrorReadLine();

        // Input is written after both readers start and then closed so the child sees end of
        // input.
        if (stdin != null)
        {
            proc.StandardInput.Write(stdin);
            proc.StandardInput.Close();
        }

        proc.WaitForExit();

        // Both end-of-stream signals must arrive before the exit code is returned, so every output
        // line has reached its callback first.
        outputComplete.WaitOne();
        errorComplete.WaitOne();

        return proc.ExitCode;
    }
}
