/*
 * Keeps a table of running app instances keyed by instance id, and starts, restarts, stops and
 * invokes them under one lock. Activate loads every stored AppInstance and runs it; Load, Reload
 * and Unload change one entry; Deactivate stops them all in two passes. Run picks the event
 * channel (a local manual channel or a broadcast subscription), builds the regular and diagnostic
 * Input objects, and hands them to the injected factory, whose unit of work owns the RunningApp.
 * Invoke looks the app up under the lock but runs any continuation it gets back on the worker
 * pool, outside the lock.
 */
using System.Linq;
using Seq.Config;
using Seq.Data.Apps;
using Seq.Data.Inputs;
using Seq.Data.Shared;
using Seq.Diagnostics.Reports;
using Seq.Engine;
using Seq.Engine.Broadcast;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Queries;
using Seq.Engine.Semantics;
using Seq.Engine.Structured;
using Seq.Engine.Workers;
using Seq.Features.Inputs;
using Seq.Metastore;
using Seq.Util.Autofac;
using Serilog;

namespace Seq.Features.Apps.Runner;

class AppRunner(
    DocumentStore store,
    IDataStore dataStore,
    Func<AppInstance, ChannelSubscription, (Input, Input), Uow<RunningApp>> createRunningApp,
    BroadcastChannel broadcast,
    WorkerPool workerPool,
    SeqAppHostConfig appHostConfig)
    : IAppRunner, IActiveComponent, IDiagnosticReporter
{
    readonly WorkerPool _workerPool = workerPool;
    readonly SeqAppHostConfig _appHostConfig = appHostConfig;
    readonly DocumentStore _store = store ?? throw new ArgumentNullException(nameof(store));
    readonly IDataStore _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
    readonly Func<AppInstance, ChannelSubscription, (Input, Input), Uow<RunningApp>> _createRunningApp = createRunningApp ?? throw new ArgumentNullException(nameof(createRunningApp));
    readonly BroadcastChannel _broadcast = broadcast ?? throw new ArgumentNullException(nameof(broadcast));

    /// <summary>
    /// Tags the locally created channels used by apps that don't accept streamed events, so Run can
    /// tell a reused channel of that kind from a broadcast subscription.
    /// </summary>
    const string ManualChannelTag = "Seq.AppRunner.ManualInputChannel";
    const int SubscriptionChannelCapacity = 100_000;
    /// <summary>
    /// Guards _runningApps and the guard state; UnloadInputs calls Unload while holding it, so the
    /// same thread takes it again.
    /// </summary>
    readonly Lock _sync = new();

    readonly ActiveComponentStateGuard _guard = new("App Runner");
    /// <summary>
    /// Keyed by app instance id. Run uses Add, so running an id that is already present throws.
    /// </summary>
    readonly Dictionary<string, Uow<RunningApp>> _runningApps = new();

    public void Activate(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            _guard.OnActivating();

            using (var session = _store.BeginSession())
            {
                // If the execution policy blocks apps, each Run only logs, and the component still
                // activates with an empty table.
                foreach (var instance in session.LoadAll<AppInstance>())
                    Run(instance);

                _guard.OnActivated();
            }
        }
    }

    public void Load(string appInstanceId)
    {
        lock (_sync)
        {
            using (var session = _store.BeginSession())
            {
                var appInstance = session.Load<AppInstance>(appInstanceId);
                Run(appInstance);
            }
        }
    }

    public void Unload(string appInstanceId)
    {
        lock (_sync)
        {
            if (!_runningApps.TryGetValue(appInstanceId, out var running))
                throw new InvalidOperationException("No running app has id: " + appInstanceId);

            // Captured before the unit of work is disposed, because the subscription is disposed
            // on its own, last.
            var existingSubscription = running.Value.DirectOutput;

            running.Value.Stop();
            _runningApps.Remove(appInstanceId);
            running.Dispose();
            existingSubscription.Dispose();
        }
    }

    public void Reload(string appInstanceId)
    {
        lock (_sync)
        {
            if (!_runningApps.TryGetValue(appInstanceId, out var running))
                throw new InvalidOperationException("No running app has id: " + appInstanceId);

            // The subscription and both inputs are kept and passed to Run so the new RunningApp
            // can reuse them. Run replaces the subscription only if its kind no longer matches
            // AcceptStreamedEvents.
            var existingSubscription = running.Value.DirectOutput;
            var existingInput = running.Value.Input;
            var existingDiagnosticInput = running.Value.DiagnosticInput;

            running.Value.Stop();
            _runningApps.Remove(appInstanceId);
            running.Dispose();

            using (var session = _store.BeginSession())
            {
                var appInstance = session.Load<AppInstance>(appInstanceId);
                Run(appInstance, existingSubscription, existingInput, existingDiagnosticInput);
            }
        }
    }

    public void Invoke(string appInstanceId, StructuredEvent evt, IReadOnlyDictionary<string, string>? settingOverrides = null)
    {
        if (appInstanceId == null) throw new ArgumentNullException(nameof(appInstanceId));
        if (evt == null) throw new ArgumentNullException(nameof(evt));

        Action<CancellationToken>? continuation;

        lock (_sync)
        {
            // Unknown ids are ignored here, whereas Unload and Reload throw.
            if (!_runningApps.TryGetValue(appInstanceId, out var running))
                return;

            continuation = running.Value.SendOrCreateContinuation(evt, settingOverrides);
        }

        // Running the continuation on the worker pool keeps app work from holding _sync. A null
        // result leaves nothing to schedule.
        if (continuation != null)
        {
            _workerPool.Run($"Invoke app `{appInstanceId}` with event `{evt.Key.ToEventDocumentId()}`", continuation);
        }
    }

    public AppInstanceMetrics GetMetrics(string appInstanceId)
    {
        lock (_sync)
        {
            // An id that isn't running gets an empty snapshot with IsRunning false rather than an
            // exception.
            if (!_runningApps.TryGetValue(appInstanceId, out var running))
                return new AppInstanceMetrics(RateCounter.None, RateCounter.None, InputMetrics.None, InputMetrics.None, 0, false);

            return running.Value.GetMetrics();
        }
    }

    void Run(
        AppInstance instance,
        ChannelSubscription? existingChannel = null,
        Input? existingInput = null,
        Input? existingDiagnosticInput = null)
    {
        // Only AllowAll runs apps. Any other policy logs a warning and adds no entry to
        // _runningApps.
        var effectivePolicy = _appHostConfig.GetEffectiveExecutionPolicy();
        if (effectivePolicy != AppExecutionPolicy.AllowAll)
        {
            Log.ForContext<AppRunner>().Warning("App execution is disabled on this system; ignoring request to run preexisting app instance {AppInstanceId}", instance.Id);
            return;
        }

        var subscription = existingChannel;
        if (!instance.AcceptStreamedEvents)
        {
            // Example: an app switched from streamed to manual still holds its broadcast
            // subscription. That subscription is disposed and replaced with a manual channel whose
            // callback does nothing.
            if (subscription is {Tag: not ManualChannelTag})
            {
                subscription.Dispose();
                subscription = null;
            }

            subscription ??= new ChannelSubscription(
                StorageSchema.Stream,
                ManualChannelTag,
                () => { },
                SubscriptionChannelCapacity);
        }
        else
        {
            // The reverse case: a manual channel left over from before is disposed, and the app
            // subscribes to the broadcast under its instance id.
            if (subscription is {Tag: ManualChannelTag})
            {
                subscription.Dispose();
                subscription = null;
            }

            subscription ??= _broadcast.Subscribe(StorageSchema.Stream, instance.Id, SubscriptionChannelCapacity);
        }

        // On Reload the previous Input is passed in; on a first run it is null.
        var input = new Input(_dataStore, instance.InputSettings, existingInput);
        // The diagnostic input's only settings are AppliedProperties holding the instance's AppId
        // and AppInstanceId.
        var diagnosticInput = new Input(
            _dataStore,
            new InputSettings
            {
                AppliedProperties =
                {
                    new EventProperty("AppId") {Value = instance.AppId},
                    new EventProperty("AppInstanceId") {Value = instance.Id},
                }
            },
            existingDiagnosticInput);

        var app = _createRunningApp(
            instance,
            subscription,
            (input, diagnosticInput));

        // The app is registered before Start, so the table holds it even if Start throws.
        _runningApps.Add(instance.Id, app);
        app.Value.Start();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Deactivate runs only from the Activated state; the guard is marked disposed in every
            // case.
            if (_guard.State == ActiveComponentState.Activated)
                Deactivate();
            _guard.OnDisposed();
        }
    }

    public void UnloadInputs()
    {
        lock (_sync)
        {
            // ToArray takes a snapshot because Unload removes entries while this loop runs.
            var inputApps = _runningApps.Where(a => a.Value.Value.IsInput).ToArray();

            foreach (var inputApp in inputApps)
                Unload(inputApp.Key);
        }
    }

    public void Deactivate(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            _guard.OnDeactivating();

            if (_runningApps.Count != 0)
                Log.Information("Stopping {AppCount} running apps", _runningApps.Count);

            // Kick off a shutdown of each app, in parallel
            foreach (var (_, app) in _runningApps)
                app.Value.SignalStop();

            // Once they've been shutdown, send a "final" event at them, and wait for them to land
            foreach (var (_, app) in _runningApps)
            {
                // Captured before app.Dispose so the subscription can be disposed after the unit
                // of work.
                var existingSubscription = app.Value.DirectOutput;

                app.Value.Stop(finalEvent: true);
                app.Dispose();

                existingSubscription.Dispose();
            }

            // The table is cleared after the loop, because removing entries during the foreach
            // would break the enumeration.
            _runningApps.Clear();
            _guard.OnDeactivated();
        }
    }

    void IDiagnosticReporter.Report(DiagnosticReport report)
    {
        lock (_sync)
        using (var section = report.BeginDataSection("Apps"))
        using (var session = _store.BeginSession())
        {
            section.WriteData("Running Apps Total", _runningApps.Count);

            var apps = new Dictionary<string, int>();
            var hostedApps = new Dictionary<string, HostedApp>();
            foreach (var app in _runningApps)
            {
                // An instance is counted per app only if both its AppInstance and its HostedApp
                // documents load. Otherwise it counts toward the total alone.
                if (session.TryLoad<AppInstance>(app.Key, out var appInstance) &&
                    session.TryLoad<HostedApp>(appInstance.AppId, out var hostedApp))
                {
                    hostedApps[hostedApp.Id] = hostedApp;

                    // Example: two running instances of app A and one of app B give apps[A]=2 and
                    // apps[B]=1.
                    if (apps.TryGetValue(hostedApp.Id, out var count))
                        apps[hostedApp.Id] = count + 1;
                    else
                        apps[hostedApp.Id] = 1;
                }
            }

            foreach (var app in hostedApps.Values.OrderBy(a => a.Name))
            {
                var appName = app.Name;
                // When package information exists, the label gains the package id and version,
                // e.g. "Name (Pkg v1.0) Instances".
                if (app.Package != null)
                    appName += " (" + app.Package.PackageId + " v" + app.Package.Version + ")";
                section.WriteData(appName + " Instances", apps[app.Id]);
            }
        }
    }
}
