/*
 * Keeps one running app per stored app instance, keyed by instance id, and starts, stops, reloads
 * and feeds them on request. Each instance is paired with an input channel, either a broadcast
 * subscription or an idle pseudo-channel. A factory then builds a wrapped RunningApp from the
 * instance and channel, and it is registered before it is started. Every public operation takes
 * the same lock, so lifecycle changes, direct sends and diagnostic reports never interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flare;
using Flare.Diagnostics.Reporting;
using Flare.Events.Broadcast;
using Draritro;
using Serilog;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Util.Autofac;

namespace Seq.Server.Features.Runner
{
    [UsedImplicitly]
    class AppRunner : IAppRunner
    {
        readonly DraritroDB _store;
        readonly Func<AppInstance, ChannelSubscription, Uow<RunningApp>> _createRunningApp;
        readonly BroadcastChannel _broadcast;
        /// <summary>
        /// Guards _runningApps; every public member locks on it for its whole body.
        /// </summary>
        readonly object _sync = new object();
        /// <summary>
        /// Keyed by app instance id, so each instance can be running at most once.
        /// </summary>
        readonly Dictionary<string, Uow<RunningApp>> _runningApps = new Dictionary<string, Uow<RunningApp>>();
        const string ManualChannelTag = "Seq.AppRunner.ManualInputChannel";

        public AppRunner(DraritroDB store, Func<AppInstance, ChannelSubscription, Uow<RunningApp>> createRunningApp, BroadcastChannel broadcast)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _createRunningApp = createRunningApp ?? throw new ArgumentNullException(nameof(createRunningApp));
            _broadcast = broadcast ?? throw new ArgumentNullException(nameof(broadcast));
        }

        public void Start()
        {
            lock (_sync)
            {
                // Change notifications are switched off because these sessions only read instance
                // documents.
                using (var store = _store.BeginSession(notifyChanges: false, metadata: "app runner start"))
                {
                    foreach (var kvp in store.Enumerate<AppInstance>())
                    {
                        var app = kvp.Value;
                        Run(app);
                    }
                }   
            }
        }

        public void Load(string appInstanceId)
        {
            lock (_sync)
            {
                using (var store = _store.BeginSession(notifyChanges: false, metadata: "app instance load"))
                {
                    // Run adds the id to _runningApps, so loading an id that is already running
                    // throws there.
                    var app = store.Load<AppInstance>(appInstanceId);
                    Run(app);
                }   
            }
        }

        public void Unload(string appInstanceId)
        {
            lock (_sync)
            {
                if (!_runningApps.TryGetValue(appInstanceId, out var existing))
                    throw new InvalidOperationException("No running app has id: " + appInstanceId);

                // The channel is read before the app is stopped and disposed, and it is disposed
                // last, so the app never loses its input while still shutting down.
                var channel = existing.Value.DirectInput;
                // Passing false skips flushing queued input, since the instance is going away.
                existing.Value.Stop(false);
                _runningApps.Remove(appInstanceId);
                existing.Dispose();
                channel.Dispose();
            }
        }

        public void Reload(string appInstanceId, Action maintenance)
        {
            lock (_sync)
            {
                if (!_runningApps.TryGetValue(appInstanceId, out var existing))
                    throw new InvalidOperationException("No running app has id: " + appInstanceId);

                // Unlike Unload, the channel is kept and passed to Run, so a broadcast
                // subscription survives the reload.
                var channel = existing.Value.DirectInput;
                existing.Value.Stop(false);
                _runningApps.Remove(appInstanceId);
                existing.Dispose();

                // The instance is reloaded in finally, so it restarts even if maintenance throws;
                // that exception still propagates afterwards.
                try
                {
                    maintenance?.Invoke();
                }
                finally
                {
                    using (var store = _store.BeginSession(notifyChanges: false, metadata: "app instance reload"))
                    {
                        var app = store.Load<AppInstance>(appInstanceId);
                        Run(app, channel);
                    }
                }
            }
        }

        public void Invoke(string appInstanceId, StructuredEvent evt)
        {
            lock (_sync)
            {
                // Unknown ids are ignored here, whereas Unload and Reload throw.
                if (!_runningApps.TryGetValue(appInstanceId, out var existing))
                    return;

                existing.Value.Send(evt);
            }
        }

        void Run(AppInstance instance, ChannelSubscription existingChannel = null)
        {
            var channel = existingChannel;

            // Manual input only apps get a pseudo-channel for input that never
            // delivers anything -- channels have to be driven by users of them,
            // which is never going to happen if it's wired to a broadcast
            if (instance.IsManualInputOnly || instance.ArrivalWindow != null)
            {
                // A reused channel of the wrong kind is disposed and replaced. An instance that
                // switched from broadcast to manual input drops its subscription, and one that
                // switched back gets a fresh subscription.
                if (channel != null && channel.Tag != ManualChannelTag)
                {
                    channel.Dispose();
                    channel = null;
                }

                channel = channel ?? new ChannelSubscription(ManualChannelTag, () => { }, instance.ChannelCapacity);
            }
            else
            {
                if (channel != null && channel.Tag == ManualChannelTag)
                {
                    channel.Dispose();
                    channel = null;
                }

                // The subscription is keyed by instance id and bounded by the instance's channel
                // capacity.
                channel = channel ?? _broadcast.Subscribe(instance.Id, instance.ChannelCapacity);
            }

            var container = _createRunningApp(instance, channel);
            // Registration comes before Start, so a failing Add throws before the app's worker
            // thread runs.
            _runningApps.Add(instance.Id, container);
            container.Value.Start();
        }
        
        public void Dispose()
        {
            // Disposal simply stops every app.
            Stop();
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_runningApps.Any()) 
                    Log.Information("Stopping {AppCount} running apps", _runningApps.Count);
                
                // Ask all the apps to stop, without waiting...
                foreach (var kvp in _runningApps)
                    kvp.Value.Value.SignalStop();

                // Now force everything to stop, one at a time
                foreach (var kvp in _runningApps)
                {
                    // The channel is captured before the app is disposed, then disposed after it,
                    // as in Unload.
                    var channel = kvp.Value.Value.DirectInput;
                    // True asks each app to flush its queued input before stopping.
                    kvp.Value.Value.Stop(true);
                    kvp.Value.Dispose();
                    channel.Dispose();
                }

                _runningApps.Clear();
            }
        }

        void IDiagnosticReporter.Report(DiagnosticReport report)
        {
            lock (_sync)
            {
                using (var data = report.BeginDataSection("Apps"))
                using (var store = _store.BeginSession(notifyChanges: false, metadata: "app diagnostics"))
                {
                    // The total counts every registered instance, including those whose documents
                    // fail to load below.
                    data.WriteData("Running Apps Total", _runningApps.Count);

                    // Maps hosted app id to the number of its running instances. Instances whose
                    // AppInstance or HostedApp document cannot be loaded are left out of the
                    // per-app lines.
                    var apps = new Dictionary<string,int>();
                    var instances = new Dictionary<string, HostedApp>();

                    foreach (var kvp in _runningApps)
                    {
                        if (store.TryLoad<AppInstance>(kvp.Key, out var inst) &&
                            store.TryLoad<HostedApp>(inst.AppId, out var app))
                        {
                            instances[app.Id] = app;

                            if (apps.TryGetValue(app.Id, out var count))
                                apps[app.Id] = count + 1;
                            else
                                apps[app.Id] = 1;
                        }
                    }

                    // One line is written per hosted app, in name order. Two running instances of
                    // an app with a package give a line like "Name (PackageId vVersion) Instances"
                    // with the value 2.
                    foreach (var app in instances.Values.OrderBy(a => a.Name))
                    {
                        var description = app.Name;
                        if (app.Package != null)
                            description += " (" + app.Package.PackageId + " v" + app.Package.Version + ")";

                        data.WriteData($"{description} Instances", apps[app.Id]);
                    }
                }
            }
        }

        int IDiagnosticReporter.Order => 60;
    }
}
