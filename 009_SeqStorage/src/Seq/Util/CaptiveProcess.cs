/*
 * Runs an external program hidden and without a shell, streaming its standard output and error
 * line by line to callbacks and returning the exit code. The string-returning overload passes
 * appending callbacks to the streaming overload and collects the lines into two buffers, so both
 * overloads share one launch and wait path.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Seq.Util
{
    class CaptiveProcess
    {
        public static int Run(string fullExePath, string args, out string stdout, out string stderr, string workingDirectory = null)
        {
            var stdoutBuilder = new StringBuilder();
            var stderrBuilder = new StringBuilder();
            // Each received line is appended with a line terminator, so output lines a and b
            // become "a", newline, "b", newline.
            var exitCode = Run(fullExePath, args, o => stdoutBuilder.AppendLine(o), e => stderrBuilder.AppendLine(e), workingDirectory);

            stdout = stdoutBuilder.ToString();
            stderr = stderrBuilder.ToString();
            return exitCode;
        }

        public static int Run(string fullExePath, string args = null, Action<string> writeStdout = null, Action<string> writeStderr = null, string workingDirectory = null)
        {
            if (fullExePath == null) throw new ArgumentNullException("fullExePath");

            args = args ?? "";
            // Missing callbacks become no-ops so the event handlers below can call them
            // unconditionally.
            writeStdout = writeStdout ?? (a => { });
            writeStderr = writeStderr ?? (a => { });

            var info = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                ErrorDialog = false,
                FileName = fullExePath,
                Arguments = args
            };

            if (!String.IsNullOrEmpty(workingDirectory))
                info.WorkingDirectory = workingDirectory;

            if (!String.IsNullOrEmpty(workingDirectory))
                info.WorkingDirectory = workingDirectory;

            using (var process = Process.Start(info))
            using (var outputComplete = new ManualResetEvent(false))
            using (var errorComplete = new ManualResetEvent(false))
            {
                // A null Data value marks the end of the stream, so it sets the completion event
                // instead of reaching the callback.
                process.OutputDataReceived += (o, e) =>
                {
                    if (e.Data == null)
                        outputComplete.Set();
                    else
                        writeStdout(e.Data);
                };
                process.BeginOutputReadLine();

                process.ErrorDataReceived += (o, e) =>
                {
                    if (e.Data == null)
                        errorComplete.Set();
                    else
                        writeStderr(e.Data);
                };
                process.BeginErrorReadLine();

                // Both end-of-stream events are awaited after the process exits, so every line has
                // been passed to the callbacks before ExitCode is returned.
                process.WaitForExit();

                outputComplete.WaitOne();
                errorComplete.WaitOne();

                return process.ExitCode;
            }
        }
    }
}
