/*
 * Runs an external executable to completion and returns its exit code, passing each line of
 * standard output and standard error to callbacks. The string-returning overload collects those
 * lines into builders and hands them back. An elevated run switches to shell execution, so its
 * output is never captured and the callbacks go unused.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Flare.Internal.OS {
  public class CaptiveProcess {
    public static int Run(string fullExePath, string args, out string stdout, out string stderr, string? workingDirectory = null) {
      var stdoutBuilder = new StringBuilder();
      var stderrBuilder = new StringBuilder();

      // Each line is appended with a newline, so a non-empty stdout always ends with a line break.
      var result = Run(fullExePath, args, o => stdoutBuilder.AppendLine(o), e => stderrBuilder.AppendLine(e), workingDirectory);

      stdout = stdoutBuilder.ToString();
      stderr = stderrBuilder.ToString();

      return result;
    }

    public static int Run(string fullExePath,
      string? args = null,
      Action<string>? writeStdout = null,
      Action<string>? writeStderr = null,
      string? workingDirectory = null,
      bool elevated = false) {

      if (fullExePath == null) {
        throw new ArgumentNullException(nameof(fullExePath));
      }
      if (args == null) {
        args = "";
      }
      if (writeStdout is null) {
        writeStdout = a => { };
      }
      if (writeStderr is null) {
        writeStderr = a => { };
      }

      // Redirection requires UseShellExecute false; an elevated run below goes through the shell
      // instead, without redirection.
      var processStartInfo = new ProcessStartInfo {
        UseShellExecute = false,
        RedirectStandardError = true,
        RedirectStandardOutput = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        CreateNoWindow = true,
        ErrorDialog = false,

        FileName = fullExePath,
        Arguments = args
      };

      if (!string.IsNullOrEmpty(workingDirectory)) {
        processStartInfo.WorkingDirectory = workingDirectory;
      }

      if (elevated) {
        // The verb is only honoured through the shell, which cannot be combined with redirection.
        processStartInfo.Verb = "runas";
        processStartInfo.UseShellExecute = true;
        processStartInfo.RedirectStandardError = false;
        processStartInfo.RedirectStandardOutput = false;
      }

      using (var proc = Process.Start(processStartInfo)) {
        using (var outputComplete = new ManualResetEvent(false))
        using (var errorComplete = new ManualResetEvent(false)) {
          // The check sits inside the using blocks, so both events and the process wrapper are
          // still disposed when it throws.
          if (proc is null) {
            throw new InvalidOperationException("The process did not start.");
          }

          // Output of an elevated process cannot be captured.
          if (elevated) {
            proc.WaitForExit();
            return proc.ExitCode;
          }

          // A null Data marks the end of the stream. The event is set then, so the waits below
          // know every line has been delivered.
          proc.OutputDataReceived += (o, e) => {
            if (e.Data == null) {
              outputComplete.Set();
            } else {
              writeStdout(e.Data);
            }
          };
          proc.BeginOutputReadLine();
          proc.ErrorDataReceived += (o, e) => {
            if (e.Data == null) {
              errorComplete.Set();
            } else {
              writeStderr(e.Data);
            }
          };
          proc.BeginErrorReadLine();
          proc.WaitForExit();

          // Waiting on both end-of-stream events ensures every line has reached its callback
          // before the exit code is returned.
          outputComplete.WaitOne();
          errorComplete.WaitOne();

          return proc.ExitCode;
        }
      }
    }
  }
}
