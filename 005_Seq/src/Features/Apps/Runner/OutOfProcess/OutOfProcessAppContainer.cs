/*
 * Runs an app in a child process and exchanges newline-delimited text with it. Send writes events
 * to its standard input, lines from its standard output go to the output callback, and lines from
 * standard error are checked as compact log events before they reach the diagnostic callback. The
 * constructor starts the process and begins asynchronous reads, so callbacks can fire on
 * background threads from then on. ShutDown closes standard input and waits for the process and
 * for both read streams to end. The _exiting flag is set only by ShutDown, and it lets the Exited
 * handler tell a requested exit from a crash.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Seq.Data.Apps;
using Seq.Engine.Structured;
using Seq.InputOutput.Emission;
using Serilog;
using Serilog.Formatting.Compact.Reader;

namespace Seq.Features.Apps.Runner.OutOfProcess
{
    class OutOfProcessAppContainer : IAppContainer, IDisposable
    {
        readonly Action<string> _emitOutput;
        readonly Action<string> _emitDiagnostic;
        readonly Process _process;
        /// <summary>
        /// Set when the asynchronous stdout reader delivers its end-of-stream null line, so
        /// ShutDown can wait until every output line has been emitted.
        /// </summary>
        readonly ManualResetEvent _outputComplete = new ManualResetEvent(false);
        /// <summary>
        /// Counterpart for standard error, set on that stream's end-of-stream null line.
        /// </summary>
        readonly ManualResetEvent _errorComplete = new ManualResetEvent(false);
        readonly TextWriter _stdin;

        /// <summary>
        /// Marked volatile because ShutDown writes it on the caller's thread and the Exited handler
        /// reads it on a thread-pool thread.
        /// </summary>
        volatile bool _exiting;

        public OutOfProcessAppContainer(
            IHostExecutable hostExecutable,
            HostedApp hostedApp,
            AppInstance appInstance,
            IReadOnlyDictionary<string, string> effectiveSettings,
            AppHostingEnvironment settings,
            Action<string> emitOutput,
            Action<string> emitDiagnostic)
        {
            // Events the app writes to STDOUT are its input; what it writes to STDERR is its own
            // diagnostic log.
            _emitOutput = emitOutput;
            _emitDiagnostic = emitDiagnostic;

            String executable;
            String arguments;
            // Self-hosting apps run their own executable from the package folder; all others run
            // the shared host with the reactor type name as its argument.
            if (hostedApp.IsSelfHosting)
            {
                // The executable path is resolved inside the package binary folder, which is also
                // the process's working directory.
                executable = Path.Combine(settings.PackageBinaryPath, hostedApp.Executable);
                arguments = hostedApp.Arguments;
            }
            else
            {
                (executable, arguments) = hostExecutable.GetPathAndArgs("app run " + hostedApp.MainReactorTypeName);
            }

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                ErrorDialog = false,
                FileName = executable,
                Arguments = arguments,
                WorkingDirectory = settings.PackageBinaryPath
            };

            // This must run before Process.Start, because the child receives its environment when
            // it starts. The dictionary already holds the parent's variables, and
            // StringDictionary.Add throws on an existing key, so a name already present there
            // makes startup fail.
            SetEnvironment(startInfo.EnvironmentVariables, appInstance, effectiveSettings, settings);

            // A null result is turned into an exception, so _process is never null after
            // construction.
            _process = Process.Start(startInfo) ?? throw new InvalidOperationException("App process could not be started.");
            Log.Information("Started {Executable} process {Pid} for {AppInstanceId}", Path.GetFileName(executable), _process.Id, appInstance.Id);

            // Without this, the Exited event is never raised.
            _process.EnableRaisingEvents = true;
            _process.Exited += (s, e) =>
            {
                if (!_exiting)
                    Log.Error("Process {Pid} for app {AppInstanceId} terminated unexpectedly with code {ExitCode}",
                        _process.Id, appInstance.Id, _process.ExitCode);
            };
            _process.OutputDataReceived += (o, e) =>
            {
                // A null Data marks the end of the stream when the child closes stdout; it is not
                // an empty line.
                if (e.Data == null)
                {
                    _outputComplete.Set();
                    return;
                }

                // Blank lines are dropped instead of being passed on as events.
                if (!string.IsNullOrWhiteSpace(e.Data))
                    _emitOutput(e.Data);
            };
            _process.ErrorDataReceived += (o, e) =>
            {
                if (e.Data == null)
                {
                    _errorComplete.Set();
                    return;
                }

                EmitFromStderr(e.Data);
            };
            // Reading begins only after every handler is attached, so no line arrives before its
            // handler exists.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // Writing through the base stream with a UTF-8 encoding that has no byte order mark
            // keeps a BOM from being written at the start of the app's input.
            _stdin = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false));
        }

        public bool IsRunning => !_process.HasExited;

        static void SetEnvironment(StringDictionary environment, AppInstance appInstance, IReadOnlyDictionary<string, string> effectiveSettings, AppHostingEnvironment settings)
        {
            environment.Add("SEQ_APP_ID", appInstance.Id);
            environment.Add("SEQ_APP_TITLE", appInstance.Title);
            environment.Add("SEQ_APP_STORAGEPATH", settings.StoragePath);
            environment.Add("SEQ_INSTANCE_BASEURI", settings.BaseUri);
            environment.Add("SEQ_INSTANCE_NAME", settings.SeqInstanceName);
            foreach (var setting in effectiveSettings)
                environment.Add($"SEQ_APP_SETTING_{setting.Key.ToUpperInvariant()}", setting.Value);
        }

        public void Send(StructuredEvent evt)
        {
            // Each event must end in exactly one newline, since the app reads one JSON document per
            // line.
            EmissionFormatter.FormatEvent(evt, _stdin, false, true);
            _stdin.WriteLine();
            // Flush pushes the line to the child at once; otherwise the event could stay in the
            // writer's buffer.
            _stdin.Flush();
        }

        public void EmitFromStderr(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            try
            {
                // The parsed result is discarded, because the call is made only to check that the
                // line parses as a CLEF event.
                LogEventReader.ReadFromString(line);
            }
            catch (Exception ex)
            {
                // A line that fails to parse is wrapped in a warning event carrying the raw text,
                // so nothing written to stderr is silently lost.
                _emitDiagnostic(AppDiagnosticEvents.MakeWarning(ex, "Non-CLEF line received from STDERR: {Line}", line));
                return;
            }

            // A line that parses is forwarded unchanged.
            _emitDiagnostic(line);
        }

        public void ShutDown()
        {
            // This is set before stdin is closed, so the Exited handler does not log the exit that
            // follows as unexpected.
            _exiting = true;
            // Closing stdin ends the app's input. WaitForExit has no timeout, so ShutDown blocks
            // until the process exits.
            _process.StandardInput.Close();
            _process.WaitForExit();
            // Waiting on both events ensures every stdout and stderr line has reached the
            // callbacks before the exit code is checked.
            _outputComplete.WaitOne();
            _errorComplete.WaitOne();

            if (_process.ExitCode != 0)
                _emitDiagnostic(AppDiagnosticEvents.MakeWarning(null!, "Nonzero exit code {ExitCode} returned from app process", _process.ExitCode));
        }

        public void Terminate()
        {
            if (_process == null)
                return;
            // Kill ends the process immediately, without closing stdin or waiting for pending
            // output.
            _process.Kill();
        }

        /// <summary>
        /// Reports zero once the process has exited instead of reading its memory figure.
        /// </summary>
        public long WorkingSetBytes => _process.HasExited ? 0 : _process.WorkingSet64;

        public void Dispose()
        {
            _process.Dispose();
        }
    }
}
