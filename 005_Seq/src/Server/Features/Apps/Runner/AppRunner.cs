/*
 * Keeps the hosted app instances running in this server, keyed by instance id, and starts, stops,
 * reloads and invokes them on request. Every access to the running-app dictionary happens under
 * one lock. Run picks a broadcast subscription or a manual channel for an instance, builds its
 * main and diagnostic inputs, creates the running app through the injected factory and starts it.
 * Unload, Reload and Deactivate stop and dispose apps and, where the app goes away, its channel.
 * Invoke takes a continuation under the lock and runs it on the worker pool outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seq.Config;
using Seq.Data.Apps;
using Seq.Data.Inputs;
using Seq.Data.Shared;
using Seq.Diagnostics.Reports;
using Seq.Engine.Broadcast;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Semantics;
using Seq.Engine.Structured;
using Seq.Metastore;
using Seq.Server.Features.Inputs;
using Seq.Engine.Workers;
using Seq.Engine.Queries;
using Seq.Util.Autofac;

namespace Seq.Server.Features.Apps.Runner;

class AppRunner : IAppRunner, IActiveComponent, IDiagnosticReporter
{
    readonly WorkerPool _workerPool;
    readonly SeqAppHostConfig _appHostConfig;
    readonly DocumentStore _store;
    readonly IDataStore _dataStore;
    /// <summary>
    /// Factory for running apps; the wrapper it returns is disposed when an app is removed, while
    /// the app's channel is disposed separately by this class.
    /// </summary>
    readonly Func<AppInstance, ChannelSubscription, (Input Input, Input DiagnosticInput), Uow<RunningApp>> _createRunningApp;
    readonly BroadcastChannel _broadcast;
    readonly ActiveComponentStateGuard _guard = new ActiveComponentStateGuard("App Runner");
    readonly Lock _sync = new();
    readonly Dictionary<string, Uow<RunningApp>> _runningApps = [];
    /// <summary>
    /// Tags channels created locally for instances that don't accept streamed events, letting Run
    /// tell them apart from broadcast subscriptions when an app is reloaded.
    /// </summary>
    const string ManualChannelTag = "Seq.AppRunner.ManualInputChannel";
    const int SubscriptionChannelCapacity = 100_000; // even though it's manual input, we don't want a sustained load to crash the server

    public AppRunner(DocumentStore store,
        IDataStore dataStore,
        Func<AppInstance, ChannelSubscription, (Input Input, Input DiagnosticInput), Uow<RunningApp>> createRunningApp,
        BroadcastChannel broadcast,
        WorkerPool workerPool,
        SeqAppHostConfig appHostConfig)
    {
        _workerPool = workerPool;
        _appHostConfig = appHostConfig;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _createRunningApp = createRunningApp ?? throw new ArgumentNullException(nameof(createRunningApp));
        _broadcast = broadcast ?? throw new ArgumentNullException(nameof(broadcast));
    }

    public void Activate(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            _guard.OnActivating();

            using var session = _store.BeginSession();

            // ReSharper disable once InconsistentlySynchronizedField
            foreach (var application in session.LoadAll<AppInstance>())
            {
                // Every stored instance is passed to Run, which starts nothing when the execution
                // policy isn't AllowAll.
                Run(application);
            }

            _guard.OnActivated();
        }
    }

    public void Load(string appInstanceId)
    {
        lock (_sync)
        {
            using var session = _store.BeginSession();
            var instance = session.Load<AppInstance>(appInstanceId);
            // Run adds to the dictionary with Add, which throws if this id is already running.
            Run(instance);
        }
    }

    public void Unload(string appInstanceId)
    {
        lock (_sync)
        {
            if (!_runningApps.TryGetValue(appInstanceId, out var container))
                throw new InvalidOperationException($"No running app has id: {appInstanceId}");

            // The channel is read before the app is stopped and disposed, then disposed last,
            // after the app that reads from it has stopped.
            var channel = container.Value.DirectOutput;
            container.Value.Stop(false);
            _runningApps.Remove(appInstanceId);
            container.Dispose();
            channel.Dispose();
        }
    }

    public void Reload(string appInstanceId)
    {
        lock (_sync)
        {
            if (!_runningApps.TryGetValue(appInstanceId, out var container))
                throw new InvalidOperationException($"No running app has id: {appInstanceId}");

            // The channel and both inputs are kept and handed to Run for the reloaded instance;
            // only the running app wrapper is disposed here.
            var channel = container.Value.DirectOutput;
            var input = container.Value.Input;
            var diagnosticInput = container.Value.DiagnosticInput;
            container.Value.Stop(false);
            _runningApps.Remove(appInstanceId);
            container.Dispose();

            using var session = _store.BeginSession();

            var instance = session.Load<AppInstance>(appInstanceId);

            Run(instance, channel, input, diagnosticInput);
        }
    }

    public void Invoke(string appInstanceId, StructuredEvent evt, IReadOnlyDictionary<string, string>? settingOverrides = null)
    {
        if (appInstanceId == null) throw new ArgumentNullException(nameof(appInstanceId));
        if (evt == null) throw new ArgumentNullException(nameof(evt));

        Action<CancellationToken>? continuation;
        
        lock (_sync)
        {
            if (!_runningApps.TryGetValue(appInstanceId, out var container))
                return;

            // Only the lookup and hand-off happen under the lock; a non-null continuation runs on
            // the worker pool, so the lock is not held during that work.
            continuation = container.Value.SendOrCreateContinuation(evt, settingOverrides);
        }

        if (continuation != null)
        {
            _workerPool.Run(
                $"Invoke app `{appInstanceId}` with event `{EventAsDocument.ToEventDocumentId(evt.Key)}`",
                continuation);
        }
    }

    public AppInstanceMetrics GetMetrics(string appInstanceId)
    {
        lock (_sync)
        {
            if (!_runningApps.TryGetValue(appInstanceId, out var container))
                return new AppInstanceMetrics(RateCounter.None, InputMetrics.None, InputMetrics.None, 0, false);

            return container.Value.GetMetrics();
        }
    }

    void Run(AppInstance instance, ChannelSubscription? existingChannel = null, Input? existingInput = null, Input? existingDiagnosticInput = null)
    {
        if (_appHostConfig.GetEffectiveExecutionPolicy() != AppExecutionPolicy.AllowAll)
        {
            Serilog.Log.ForContext<AppRunner>().Warning("App execution is disabled on this system; ignoring request to run preexisting app instance {AppInstanceId}",
                instance.Id);
            return;
        }

        ChannelSubscription channel;
        if (instance.AcceptStreamedEvents)
        {
            // Reload example: an instance switched to streamed events still holds a manual
            // channel, which is disposed and replaced by a broadcast subscription. The branch
            // below handles the reverse switch. A channel of the matching kind is reused.
            if (existingChannel != null && existingChannel.Tag == ManualChannelTag)
            {
                existingChannel.Dispose();
                existingChannel = null;
            }
            
            channel = existingChannel ?? _broadcast.Subscribe(instance.Id, SubscriptionChannelCapacity);
        }
        else
        {
            if (existingChannel != null)
            {
                if (existingChannel.Tag != ManualChannelTag)
                {
                    existingChannel.Dispose();
                    existingChannel = null;
                }
            }

            channel = existingChannel ?? new ChannelSubscription(ManualChannelTag, () => {}, SubscriptionChannelCapacity);
        }

        var input = new Input(_dataStore, instance.InputSettings, existingInput);
        // These applied properties are what AppDiagnosticEventPublisher attaches to each
        // diagnostic event, tagging it with the app and instance ids.
        var diagnosticInput = new Input(_dataStore, new InputSettings
        {
            AppliedProperties = { new EventProperty("AppId") { Value = instance.AppId }, new EventProperty("AppInstanceId") { Value = instance.Id } }
        }, existingDiagnosticInput);

        var app = _createRunningApp(instance, channel, (input, diagnosticInput));
        // The app is recorded before Start, so it stays in the dictionary even if starting throws.
        _runningApps.Add(instance.Id, app);
        app.Value.Start();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_guard.State == ActiveComponentState.Active)
            {
                Deactivate();
            }

            _guard.OnDisposed();
        }
    }

    // Disable any receivers.
    public void UnloadInputs()
    {
        lock (_sync)
        {
            // A snapshot is taken because Unload removes entries, and a Dictionary can't be
            // modified while it is being enumerated.
            var entries = _runningApps.Where(a => a.Value.Value.IsInput).ToArray();

            foreach (var entry in entries)
            {
                Unload(entry.Key);
            }
        }
    }

    public void Deactivate(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            _guard.OnDeactivating();

            if (_runningApps.Count > 0)
                Serilog.Log.Information("Stopping {AppCount} running apps",
                    _runningApps.Count);

            // All apps are signalled first and then stopped and disposed in a second pass, so
            // every app receives its stop signal before any Stop call.
            foreach (var (_, app) in _runningApps)
            {
                app.Value.SignalStop();
            }
            
            foreach (var (_, app) in _runningApps)
            {
                var channel = app.Value.DirectOutput;
                app.Value.Stop(true);
                app.Dispose();
                channel.Dispose();
            }

            // Cleared after the loop, since removing entries inside the foreach would break the
            // enumeration.
            _runningApps.Clear();

            _guard.OnDeactivated();
        }
    }

    void IDiagnosticReporter.Report(DiagnosticReport report)
    {
        lock (_sync)
        {
            using (var section = report.BeginDataSection("Apps"))
            {
                using var session = _store.BeginSession();

                section.WriteData("Running Apps Total", _runningApps.Count);

                Dictionary<string, int> perAppCount = [];
                Dictionary<string, HostedApp> existingApps = [];
                foreach (var (key, _) in _runningApps)
                {
                    // Instances or apps that can no longer be loaded count toward the total but
                    // get no per-app line. For example, three running entries with one deleted
                    // instance report a total of 3 but only 2 instances across the app lines.
                    if (session.TryLoad<AppInstance>(key, out var instance) &&
                        session.TryLoad<HostedApp>(instance.AppId, out var app))
                    {
                        existingApps[app.Id] = app;

                        if (perAppCount.TryGetValue(app.Id, out var count))
                            perAppCount[app.Id] = count + 1;
                        else
                            perAppCount[app.Id] = 1;
                    }
                }

                foreach (var app in existingApps.Values.OrderBy(a => a.Name))
                {
                    var name = app.Name;
                    if (app.Package != null)
                        name += $" ({app.Package.PackageId} v{app.Package.Version})";
                    
                    section.WriteData($"{name} Instances", perAppCount[app.Id]);
                }
            }
        }
    }
}
