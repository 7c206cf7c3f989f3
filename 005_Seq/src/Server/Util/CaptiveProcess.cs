/*
 * Runs an external executable without a shell or window and streams each line of its standard
 * output and error to callbacks. It returns the exit code only after the process has exited and
 * both streams have reported their end. The first overload collects the lines into two strings by
 * wrapping the second.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Seq.Server.Util
{
    public class CaptiveProcess
    {
        /// <summary>
        /// Each captured line gets a line terminator appended, so a process printing just "a"
        /// yields "a" followed by a newline.
        /// </summary>
        public static int Run(string fullExePath, string args, out string stdout, out string stderr, string workingDirectory = null)
        {
            var stdoutBuilder = new StringBuilder();
            var stderrBuilder = new StringBuilder();
            var exitValue = Run(fullExePath, args, o => stdoutBuilder.AppendLine(o), e => stderrBuilder.AppendLine(e), workingDirectory);
            stdout = stdoutBuilder.ToString();
            stderr = stderrBuilder.ToString();
            return exitValue;
        }

        public static int Run(string fullExePath, string args = null, Action<string> writeStdout = null, Action<string> writeStderr = null, string workingDirectory = null)
        {
            if (fullExePath == null)
                throw new ArgumentNullException(nameof(fullExePath));
            // Null args and callbacks become an empty string and no-op actions, so the handlers
            // below need no null checks.
            args = args ?? "";
            writeStdout = writeStdout ?? (a => { });
            writeStderr = writeStderr ?? (a => { });

            // Redirecting the streams requires UseShellExecute to be false; the window and error
            // dialog settings keep the run silent.
            var info = new ProcessStartInfo
                       {
                           UseShellExecute = false,
                           RedirectStandardError = true,
                           RedirectStandardOutput = true,
                           WindowStyle = ProcessWindowStyle.Hidden,
                           CreateNoWindow = true,
                           ErrorDialog = false,
                           FileName = fullExePath,
                           Arguments = args,
                       };

            // A null or empty working directory leaves the process start default in place.
            if (!string.IsNullOrEmpty(workingDirectory))
                info.WorkingDirectory = workingDirectory;

            using (var process = Process.Start(info))
            using (var outputComplete = new ManualResetEvent(initialState: false))
            using (var errorComplete = new ManualResetEvent(initialState: false))
            {
                // A null Data value marks the end of the stream; it sets the matching event
                // instead of writing a line.
                process.OutputDataReceived += (o, e) =>
                                              {
                                                  if (e.Data == null)
                                                      outputComplete.Set();
                                                  else
                                                      writeStdout(e.Data);
                                              };
                // The handler is attached before reading begins, so no line is delivered without
                // it.
                process.BeginOutputReadLine();

                process.ErrorDataReceived += (o, e) =>
                                             {
                                                 if (e.Data == null)
                                                     errorComplete.Set();
                                                 else
                                                     writeStderr(e.Data);
                                             };
                process.BeginErrorReadLine();

                // After exit, the two waits block until both end-of-stream markers have been seen,
                // so every line has reached the callbacks before the exit code is returned.
                process.WaitForExit();
                outputComplete.WaitOne();
                errorComplete.WaitOne();

                // Callbacks run on other threads; the string overload reads its builders only
                // after these waits have completed.
                return process.ExitCode;
            }
        }
    }
}
