/*
 * Construction loads the app definition and creates an unstarted worker thread, and Start begins
 * it. Run builds the prepared filter and the long-lived container once, then polls until the stop
 * flags say otherwise. Other threads touch only the invocation queue, the volatile flags and the
 * container reference, for enqueueing, metrics and stopping. Invocations with setting overrides
 * never reach the worker; they run through a continuation in a short-lived container of their own.
 */
using System.Collections.Concurrent;
using Seq.Data.Apps;
using Seq.Data.Feeds;
using Seq.Engine.Broadcast;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Structured;
using Seq.Features.Apps.Inputs;
using Seq.Features.Apps.Runner.OutOfProcess;
using Seq.Features.Apps.Storage;
using Seq.Features.Encryption;
using Seq.Features.Filtering;
using Seq.Features.Inputs;
using Seq.Features.Installation;
using Seq.Features.Installation.Definitions;
using Seq.Metastore;
using Seq.Web.Host;
using Serilog;

namespace Seq.Features.Apps.Runner;

/// <summary>
/// One app instance, run in its own host process by a background worker thread that passes it the
/// events from its channel and from direct invocations. What the process writes back is ingested
/// through the instance's input (events) and diagnostic input (its own log).
/// </summary>
class RunningApp
{
    readonly ILogger _log;
    readonly AppInstance _appInstance;
    readonly HostedApp _app;
    readonly DocumentStore _store;
    readonly IDataStore _dataStore;
    readonly InputChannel _inputChannel;
    readonly IHostExecutable _hostExecutable;
    readonly AppPackageStore _packageStore;
    readonly IAppData _appData;
    readonly IPortableEncryption _portableEncryption;
    readonly HostingConfiguration _hostingConfiguration;
    /// <summary>
    /// This queue is concurrent because SendOrCreateContinuation enqueues from callers' threads
    /// while the worker dequeues.
    /// </summary>
    readonly ConcurrentQueue<StructuredEvent> _invocations = new();
    readonly RateCounter _dispatched = new(), _failed = new();
    readonly Thread _worker;
    /// <summary>
    /// These two suppression fields are read and written only on the worker thread, through
    /// ApplySuppressionWindow.
    /// </summary>
    DateTime _eventsSuppressedUntil = DateTime.MinValue;
    int _remainingInSuppressionWindow;
    /// <summary>
    /// These flags are written by Stop or SignalStop on other threads and read by the worker's
    /// loop.
    /// </summary>
    volatile bool _flush, _stopping;
    /// <summary>
    /// The worker sets and clears this reference. GetMetrics and Stop read it from other threads,
    /// so it may be null at any time.
    /// </summary>
    volatile OutOfProcessAppContainer? _appContainer;

    public RunningApp(
        AppInstance appInstance,
        ChannelSubscription directOutput,
        (Input Input, Input DiagnosticInput) inputs,
        DocumentStore store,
        IDataStore dataStore,
        InputChannel inputChannel,
        IHostExecutable hostExecutable,
        AppPackageStore packageStore,
        IAppData appData,
        IPortableEncryption portableEncryption,
        HostingConfiguration hostingConfiguration)
    {
        _appInstance = appInstance ?? throw new ArgumentNullException(nameof(appInstance));
        DirectOutput = directOutput ?? throw new ArgumentNullException(nameof(directOutput));
        (Input, DiagnosticInput) = inputs;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _inputChannel = inputChannel ?? throw new ArgumentNullException(nameof(inputChannel));
        _hostExecutable = hostExecutable ?? throw new ArgumentNullException(nameof(hostExecutable));
        _packageStore = packageStore ?? throw new ArgumentNullException(nameof(packageStore));
        _appData = appData ?? throw new ArgumentNullException(nameof(appData));
        _portableEncryption = portableEncryption ?? throw new ArgumentNullException(nameof(portableEncryption));
        _hostingConfiguration = hostingConfiguration ?? throw new ArgumentNullException(nameof(hostingConfiguration));
        _log = Log.ForContext<RunningApp>().ForContext("AppInstanceId", appInstance.Id);

        // The app definition is loaded once here and reused for the lifetime of the instance.
        using (var session = _store.BeginSession())
            _app = session.Load<HostedApp>(appInstance.AppId);

        // As a background thread it won't keep the process alive. It doesn't run until Start is
        // called.
        _worker = new Thread(Run) { IsBackground = true, Name = $"Run {appInstance.Id}" };
    }

    public ChannelSubscription DirectOutput { get; }
    public Input Input { get; }
    public Input DiagnosticInput { get; }
    public bool IsInput => AppCapabilities.IsInput(_app.Capabilities);

    public void Start()
    {
        _log.Debug("Starting {AppInstanceTitle}", _appInstance.Title);
        _worker.Start();
    }

    /// <summary>
    /// Events without setting overrides join the running instance's queue; an invocation with
    /// overrides needs a process of its own, which the returned continuation runs.
    /// </summary>
    public Action<CancellationToken>? SendOrCreateContinuation(StructuredEvent evt, IReadOnlyDictionary<string, string>? settingOverrides)
    {
        // With no overrides, the event is queued for the worker and null is returned, so the
        // caller has nothing to run.
        if (settingOverrides == null || settingOverrides.Count == 0)
        {
            _invocations.Enqueue(evt);
            return null;
        }

        // The continuation ignores its token. It starts a container, sends one event (which counts
        // toward _dispatched), shuts the container down and disposes it.
        return _ =>
        {
            using var container = CreateContainer(settingOverrides);
            Send(container, evt);
            container.ShutDown();
        };
    }

    public AppInstanceMetrics GetMetrics()
    {
        // Copying the volatile field once means both reads see the same container. With none,
        // metrics report 0 bytes and not running.
        var container = _appContainer;
        return new AppInstanceMetrics(_dispatched, _failed, Input.GetMetrics(), DiagnosticInput.GetMetrics(),
            container?.WorkingSetBytes ?? 0, container?.IsRunning ?? false);
    }

    void Run()
    {
        try
        {
            // When there is no signal expression, or it yields no filter, filter stays null and
            // every channel event passes.
            Flare.PreparedPredicate? filter = null;
            if (_appInstance.StreamedSignalExpression != null)
            {
                using var session = _store.BeginSession();
                var signalFilter = new SignalExpressionFilterBuilder(new IndexedEntityLoader(session)).BuildFilter(_appInstance.StreamedSignalExpression);
                if (signalFilter.Filter != null)
                    filter = _dataStore.PreparePredicate(signalFilter.Filter);
            }

            // If creating the container fails, the outer catch logs a load failure and the worker
            // exits without polling.
            _appContainer = CreateContainer(null);

            // delivered starts true, so the first poll doesn't wait. An empty poll sets it false,
            // and the next poll waits, which bounds how long a stop request goes unnoticed.
            // Without a flush, the loop ends at the first check after _stopping is set, even if
            // events are pending.
            var delivered = true;
            // After an empty poll the next one waits for an event. With a flush requested, the
            // loop drains until one poll comes back empty.
            while (!(_stopping && (!_flush || !delivered)))
                delivered = SendNextEvent(_appContainer, filter, wait: !delivered);

            // The field is cleared before shutdown, so GetMetrics and Stop no longer see a
            // container that is being torn down. Shutdown errors are logged separately from load
            // errors.
            var container = _appContainer;
            _appContainer = null;
            try
            {
                container.ShutDown();
                container.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to shut down {AppInstanceTitle} cleanly", _appInstance.Title);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to load {AppInstanceTitle}", _appInstance.Title);
        }
    }

    bool SendNextEvent(OutOfProcessAppContainer container, Flare.PreparedPredicate? filter, bool wait)
    {
        try
        {
            // Queued invocations are handled before channel events. They skip the filter, the
            // reprocessing check and the suppression window.
            if (_invocations.TryDequeue(out var invocation))
            {
                Send(container, invocation);
                return true;
            }

            // When wait is true, the receive uses the timed overload with 1000. An empty receive
            // returns false, which tells Run the source is idle.
            if (!(wait ? DirectOutput.TryReceive(out var flat, 1000) : DirectOutput.TryReceive(out flat)))
                return false;

            // An event rejected by the filter still counts as delivered, so a flush keeps draining
            // past it.
            if (filter == null || _dataStore.Test(filter, flat))
                SuppressOrSend(container, EventEncoder.Decode(flat));

            return true;
        }
        catch (Exception ex)
        {
            // A failed event returns true, so an error is not mistaken for an empty queue and
            // doesn't end a flush early.
            _failed.Increment();
            _log.Error(ex, "Failed to pass event to {AppInstanceTitle}", _appInstance.Title);
            return true;
        }
    }

    void SuppressOrSend(OutOfProcessAppContainer container, StructuredEvent evt)
    {
        // An event carrying this instance's own AppInstanceId is dropped unless the app allows
        // reprocessing, so the instance doesn't receive events it emitted.
        if (!_app.AllowReprocessing &&
            evt.Properties.TryGetValue("AppInstanceId", out var appInstanceIdOutput) &&
            _appInstance.Id.Equals(appInstanceIdOutput))
        {
            return;
        }

        if (ApplySuppressionWindow())
            return;

        Send(container, evt);
    }

    void Send(OutOfProcessAppContainer container, StructuredEvent evt)
    {
        container.Send(evt);
        _dispatched.Increment();
    }

    /// <summary>
    /// Allows EventsPerSuppressionWindow events per SuppressionTime window, counted from the first
    /// event after the window lapses.
    /// </summary>
    bool ApplySuppressionWindow()
    {
        // A zero SuppressionTime turns suppression off. Example with 1 minute and 3 events per
        // window: the first event opens the window with 2 remaining. The next two pass, leaving 0,
        // and further events in that minute are suppressed. The first event after the minute opens
        // a new window. With 0 events per window, the opening event still passes.
        if (_appInstance.SuppressionTime != TimeSpan.Zero)
        {
            var now = DateTime.UtcNow;
            if (now < _eventsSuppressedUntil)
            {
                if (_remainingInSuppressionWindow <= 0)
                    return true;

                _remainingInSuppressionWindow--;
            }
            else
            {
                _eventsSuppressedUntil = now + _appInstance.SuppressionTime;
                _remainingInSuppressionWindow = _appInstance.EventsPerSuppressionWindow - 1;
            }
        }

        return false;
    }

    OutOfProcessAppContainer CreateContainer(IReadOnlyDictionary<string, string>? settingOverrides)
    {
        string? binaryPath = null;
        // An app without a package leaves binaryPath null.
        if (_app.Package != null)
        {
            NuGetFeed feed;
            using (var session = _store.BeginSession())
                feed = session.Load<NuGetFeed>(_app.Package.NuGetFeedId);

            // The async install is waited on synchronously. The package's BinaryPath is preferred,
            // and its Path is used when that is null.
            var package = _packageStore.GetOrInstallAsync(feed, _app.Package.PackageId, _app.Package.Version).GetAwaiter().GetResult();
            binaryPath = package.BinaryPath ?? package.Path;
        }

        // Without overrides, an empty dictionary is passed, so effective settings come from the
        // app and the instance alone.
        var settings = AppSettings.GetEffectiveSettings(_app, _appInstance, settingOverrides ?? new Dictionary<string, string>(), _portableEncryption);
        var environment = new AppHostingEnvironment(_appData.GetStorage(_appInstance), binaryPath!, _hostingConfiguration.BaseUri, _hostingConfiguration.InstanceName);
        // The two callbacks send the process's output through the input channel: events go to
        // Input and the process's own log goes to DiagnosticInput.
        return new OutOfProcessAppContainer(_hostExecutable, _app, _appInstance, settings, environment,
            clef => _inputChannel.Send(Input, clef),
            clef => _inputChannel.Send(DiagnosticInput, clef));
    }

    public void SignalStop()
    {
        _log.Debug("Signalling {AppInstanceTitle} to stop...", _appInstance.Title);
        // Only the flag is set. The method returns at once, and the worker exits at its next loop
        // check without draining.
        _stopping = true;
    }

    public void Stop(bool finalEvent = false)
    {
        _log.Debug("Stopping {AppInstanceTitle} (flushing: {Flush})...", _appInstance.Title, finalEvent);
        // _flush is written before the volatile write to _stopping. A worker that sees _stopping
        // as true therefore also sees this flush value.
        _flush = finalEvent;
        _stopping = true;

        // A thread that was never started is treated as stopped. Otherwise the worker gets 25
        // seconds to finish.
        if (_worker.ThreadState == ThreadState.Unstarted || _worker.Join(TimeSpan.FromSeconds(25)))
            return;

        if (finalEvent)
        {
            _log.Warning("{AppInstanceTitle} could not flush its input queue in the allocated time, stopping...", _appInstance.Title);
            // Clearing _flush makes the loop exit at its next check. The worker then gets 10 more
            // seconds.
            _flush = false;
            if (_worker.Join(TimeSpan.FromSeconds(10)))
                return;
        }

        _log.Warning("Could not stop {AppInstanceTitle} in the allocated time, terminating its process", _appInstance.Title);
        try
        {
            // As a last resort the host process is terminated and any exception is ignored. The
            // container may already be null if the worker cleared it.
            _appContainer?.Terminate();
        }
        catch
        {
            // No thanks
        }
    }
}
