using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Flare.Events;
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Features.Runner;
using Seq.Server.Storage;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact.Reader;

namespace Seq.Server.Features.Runner.OutOfProcess
{
    class OutOfProcessAppContainer : IAppContainer, IDisposable
    {
        public const string AppIdPropertyName = "AppId";
        public const string AppInstanceIdPropertyName = "AppInstanceId";
        readonly ILogger _publishLog;
        readonly Process _process;
        readonly ManualResetEvent _errorComplete = new ManualResetEvent(false);
        readonly TextWriter _stdin;
        /// <summary>
        /// Created for every container, even self-hosting apps that never run the shadow-copied
        /// host, so Dispose always has a folder to remove.
        /// </summary>
        readonly ShadowExecutable _shadowHostExecutable = AppGenericHost.GetExecutablePath();

        volatile bool _exiting;

        public OutOfProcessAppContainer(
            IInternalEventPublisher publisher,
            HostedApp hostedApp,
            AppInstance appInstance,
            AppHostSettings settings)
        {
            // Every event republished from the app carries the app and instance ids, and Verbose
            // lets the app's own levels pass through unfiltered.
            _publishLog = new LoggerConfiguration()
                .MinimumLevel.Is(LogEventLevel.Verbose)
                .Enrich.WithProperty(AppIdPropertyName, hostedApp.Id)
                .Enrich.WithProperty(AppInstanceIdPropertyName, appInstance.Id)
                .WriteTo.InternalPublisher(publisher)
                .CreateLogger();

            String executable;
            String arguments;
            // Self-hosting apps run their own executable from the package folder; all others run
            // the shared host with the reactor type name as its only argument.
            if (hostedApp.IsSelfHosting)
            {
                executable = Path.Combine(settings.PackageBinaryPath, hostedApp.Executable);
                arguments = hostedApp.Arguments;
            }
            else
            {
                executable = _shadowHostExecutable.ExecutablePath;
                arguments = hostedApp.MainReactorTypeName;
            }

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = new UTF8Encoding(false),
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                ErrorDialog = false,
                FileName = executable,
                Arguments = arguments,
                WorkingDirectory = settings.PackageBinaryPath
            };

            // Duplicate keys make StringDictionary.Add throw, so two settings whose names differ
            // only by case stop the process from starting.
            SetEnvironment(startInfo.EnvironmentVariables, appInstance, settings);

            _process = Process.Start(startInfo) ?? throw new InvalidOperationException("App process could not be started.");
            Log.Information("Started {Executable} process {Pid} for {AppInstanceId}", Path.GetFileName(executable), _process.Id, appInstance.Id);

            _process.EnableRaisingEvents = true;
            // The flag keeps a requested shutdown from being logged as a crash; only exits before
            // ShutDown is called are reported.
            _process.Exited += (s, e) =>
            {
                if (!_exiting)
                    Log.Error("Process {Pid} for app {AppInstanceId} terminated unexpectedly with code {ExitCode}",
                        _process.Id, appInstance.Id, _process.ExitCode);
            };
            _process.ErrorDataReceived += (o, e) =>
            {
                // A null line marks the end of the error stream, which ShutDown waits for so that
                // no trailing events are lost.
                if (e.Data == null)
                {
                    _errorComplete.Set();
                    return;
                }

                EmitFromStderr(e.Data);
            };
            _process.BeginErrorReadLine();

            _stdin = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false));
        }

        static void SetEnvironment(StringDictionary environment, AppInstance appInstance, AppHostSettings settings)
        {
            environment.Add("SEQ_APP_ID", appInstance.Id);
            environment.Add("SEQ_APP_TITLE", appInstance.Title);
            environment.Add("SEQ_APP_STORAGEPATH", settings.StoragePath);
            environment.Add("SEQ_INSTANCE_LISTENURIS", string.Join(",", settings.ListenUris));
            environment.Add("SEQ_INSTANCE_NAME", settings.SeqInstanceName);
            foreach (var setting in appInstance.Settings)
                environment.Add($"SEQ_APP_SETTING_{setting.Key.ToUpperInvariant()}", setting.Value);
        }

        public void Send(StructuredEvent evt)
        {
            // The event is written through StandardInput, while the newline and flush go through
            // _stdin over the same base stream; each event must end in exactly one newline, since
            // the app reads one JSON document per line.
            SeqClefFormatter.FormatEvent(evt, _process.StandardInput, false, true);
            _stdin.WriteLine();
            _stdin.Flush();
        }

        public void EmitFromStderr(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            // A line that is not a valid compact JSON event is kept as a warning with the raw
            // text, so plain console output from the app is not lost.
            try
            {
                var evt = LogEventReader.ReadFromString(line);
                _publishLog.Write(evt);
            }
            catch (Exception ex)
            {
                _publishLog.Warning(ex, "Non-CLEF line received from STDERR: {Line}", line);
            }
        }

        public void ShutDown()
        {
            // Set before closing input, so the Exited handler sees it and stays quiet.
            _exiting = true;
            // Closing input signals end of events; waiting for both the exit and the end of the
            // error stream ensures the exit code and all output are ready.
            _process.StandardInput.Close();
            _process.WaitForExit();
            _errorComplete.WaitOne();

            if (_process.ExitCode != 0)
                _publishLog.Warning("Nonzero exit code {ExitCode} returned from app process", _process.ExitCode);
        }

        public void Terminate()
        {
            if (_process == null)
                return;
            _process.Kill();
        }

        public void Dispose()
        {
            _shadowHostExecutable.Dispose();
        }
    }
}
