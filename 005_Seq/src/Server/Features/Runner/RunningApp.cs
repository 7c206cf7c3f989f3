/*
 * Hosts one app instance on its own background thread, passing events to an out-of-process app
 * container. Start launches the worker. It loads the hosted app, decrypts password settings and
 * builds the container with its host settings. It then compiles the instance's signals and filter,
 * and loops pulling events from the direct input channel or, for buffered instances, from the
 * event store after a stored bookmark. Before an event is sent, self-produced events and events
 * over the suppression window's quota are dropped. SignalStop and Stop set volatile flags that the
 * loop polls. Stop then waits in stages and finally aborts the thread.
 */
using System;
using System.Linq;
using System.Threading;
using Flare;
using Flare.Events;
using Flare.Events.Broadcast;
using Flare.Queries.DataStore;
using Draritro;
using Serilog;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Data.Documents.Shared;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Features.AppStorage;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Filtering;
using Seq.Server.Features.Installation;
using Seq.Server.Features.Runner.OutOfProcess;
using Seq.Server.Web.Host;

namespace Seq.Server.Features.Runner
{
    class RunningApp
    {
        readonly ILogger _log;
        readonly HostingConfiguration _hostingConfiguration;
        readonly IInternalEventPublisher _publisher;
        readonly Seq.Server.Features.AppStorage.IAppData _appData;
        readonly AppPackageStore _packageStore;
        readonly ChannelSubscription _directInput;
        readonly IPortableEncryption _portableEncryption;
        readonly IEventStore _events;
        readonly AppInstance _appInstance;
        readonly Thread _worker;
        /// <summary>
        /// Set to null once disposed for instances without a bookmark; only buffered instances use
        /// it after setup.
        /// </summary>
        IDocumentSession _store;
        /// <summary>
        /// These two fields hold the suppression window state; only the worker thread touches them.
        /// </summary>
        DateTime _eventsSuppressedUntil = DateTime.MinValue;
        int _remainingInSuppressionWindow;
        /// <summary>
        /// Written by Stop and SignalStop on other threads and read by the worker loop, hence
        /// volatile.
        /// </summary>
        volatile bool _flush, _stopping, _stopped;
        IAppContainer _appContainer;
        HostedApp _app;

        public RunningApp(
            HostingConfiguration hostingConfiguration,
            IDocumentSession store,
            IEventStore events,
            AppInstance appInstance,
            IInternalEventPublisher publisher,
            IAppData appData,
            AppPackageStore packageStore,
            ChannelSubscription directInput,
            IPortableEncryption portableEncryption)
        {
            _hostingConfiguration = hostingConfiguration ?? throw new ArgumentNullException(nameof(hostingConfiguration));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _events = events ?? throw new ArgumentNullException(nameof(events));
            _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
            _appData = appData ?? throw new ArgumentNullException(nameof(appData));
            _packageStore = packageStore ?? throw new ArgumentNullException(nameof(packageStore));
            _directInput = directInput ?? throw new ArgumentNullException(nameof(directInput));
            _portableEncryption = portableEncryption ?? throw new ArgumentNullException(nameof(portableEncryption));
            _appInstance = appInstance ?? throw new ArgumentNullException(nameof(appInstance));
            _worker = new Thread(Run)
            {
                IsBackground = true,
                Name = $"Run {appInstance.Id}",
            };
            _log = Serilog.Log.ForContext<RunningApp>().ForContext("AppInstanceId", appInstance.Id);
        }

        public ChannelSubscription DirectInput => _directInput;

        public void Start()
        {
            _log.Debug("Starting {AppInstanceTitle}", _appInstance.Title);
            _worker.Start();
        }

        void Run()
        {
            try
            {
                _app = _store.Load<HostedApp>(_appInstance.AppId);

                // The worker ends here without creating a container, so Stop only has to wait for
                // the thread.
                if (_app.IsInProcess)
                {
                    _log.Error("The built-in email app is now obsolete; install `Seq.App.EmailPlus` and migrate settings");
                    return;
                }

                // The container is built while _store is still open, because loading the package
                // feed needs it.
                _appContainer = LoadOutOfProcessAppContainer(_app);

                var combinedFilter = SignalFilters.CombineTrusted(
                    _appInstance.SignalIds.Select(s => _store.Load<Signal>(s)).ToList(),
                    _appInstance.Filter);

                IStructuredEventFilter filter = null;
                Func<uint, bool> typeFilter = null;
                // A blank combined filter leaves both filters null, and SendNextEvent then lets
                // every event through.
                if (!string.IsNullOrWhiteSpace(combinedFilter))
                    DataStore.CreateFilter(combinedFilter, out filter, out typeFilter);

                var baseRange = new EventStoreRange
                {
                    Direction = TraversalDirection.Forward,
                    Filter = filter,
                    IsRelevantEventType = typeFilter
                };

                Bookmark bookmark = null;

                // A buffered instance keeps the session open so the bookmark can be saved as
                // reading advances.
                if (_appInstance.IsBuffered)
                {
                    bookmark = _store.Load<Bookmark>(_appInstance.BookmarkId);
                }
                else
                {
                    _log.Debug("App instance does not use bookmark; eagerly disposing store");
                    _store.Dispose();
                    _store = null;
                }

                // This is true when the previous call found an event. The next call then polls
                // without waiting; after an idle call it waits for input. While stopping with
                // flush set, the loop keeps going until a call finds nothing, which drains the
                // queue. Without flush, it leaves after the current call.
                bool waitOnIdle = true;
                while (!(_stopping && (!_flush || !waitOnIdle)))
                {
                    waitOnIdle = SendNextEvent(_appContainer, baseRange, bookmark, !waitOnIdle);
                }

                try
                {
                    // Shutdown errors are logged but do not stop _stopped being set.
                    _appContainer.ShutDown();
                    (_appContainer as IDisposable)?.Dispose();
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

            _stopped = true;
        }

        bool SendNextEvent(IAppContainer appContainer, EventStoreRange baseRange, Bookmark bookmark, bool wait)
        {
            StructuredEvent evt = null;

            try
            {
                // && binds tighter than ||. When waiting, a timed receive with 3000 is tried
                // first, then a plain receive. When not waiting, only the plain receive runs.
                if (wait && _directInput.TryReceive(out evt, 3000) || _directInput.TryReceive(out evt))
                {
                    // Direct input is checked against the same event-type and filter tests the
                    // store query would apply.
                    if ((baseRange.IsRelevantEventType == null || baseRange.IsRelevantEventType(evt.Hash)) &&
                        (baseRange.Filter == null || baseRange.Filter.Includes(evt)))
                    {
                        SuppressOrSend(appContainer, evt);
                    }
                }
                else if (_appInstance.IsBuffered && !_appInstance.IsManualInputOnly)
                {
                    var range = baseRange;
                    range.StartAfterKey = bookmark.LastReadEventKey;
                    // Events newer than now minus the arrival window are not read yet. This
                    // requires ArrivalWindow to be set for buffered instances.
                    range.RangeEndUtc = DateTime.UtcNow - _appInstance.ArrivalWindow.Value;

                    var stats = new RetrievalStatistics();
                    evt = _events.Get(range, CancellationToken.None, stats).FirstOrDefault();

                    if (evt != null)
                        SuppressOrSend(appContainer, evt);

                    // The bookmark moves to the last key the retrieval reports and is stored only
                    // when that key changed.
                    if (stats.LastReadKey != null && stats.LastReadKey != bookmark.LastReadEventKey)
                    {
                        bookmark.LastReadEventKey = stats.LastReadKey.Value;
                        _store.Store(bookmark.Id, bookmark, true);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to pass event to {AppInstanceTitle}", _appInstance.Title);
            }

            // Finding an event, even one later filtered or suppressed, makes the loop poll again
            // immediately.
            return evt != null;
        }

        void SuppressOrSend(IAppContainer appContainer, StructuredEvent evt)
        {
            // Events whose AppInstanceId property names this instance are dropped unless the app
            // allows reprocessing, so an instance does not consume its own output.
            if (!_app.AllowReprocessing &&
                evt.Properties.TryGetValue("AppInstanceId", out var appInstanceIdOutput) &&
                _appInstance.Id.Equals(appInstanceIdOutput))
            {
                return;
            }

            if (ApplySuppressionWindow())
                return;

            appContainer.Send(evt);
        }

        bool ApplySuppressionWindow()
        {
            // A zero SuppressionTime turns suppression off. Otherwise each window lets
            // EventsPerSuppressionWindow events through. With one minute and 3, the first event
            // opens the window with 2 remaining, the next two use those up, and later events are
            // suppressed until the minute passes.
            if (_appInstance.SuppressionTime != TimeSpan.Zero)
            {
                var sinceInstant = DateTime.UtcNow;
                if (sinceInstant < _eventsSuppressedUntil)
                {
                    if (_remainingInSuppressionWindow > 0)
                    {
                        _remainingInSuppressionWindow--;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    _eventsSuppressedUntil = sinceInstant + _appInstance.SuppressionTime;
                    // The event that opens the window is counted here, hence the minus one.
                    _remainingInSuppressionWindow = _appInstance.EventsPerSuppressionWindow - 1;
                }
            }

            return false;
        }

        IAppContainer LoadOutOfProcessAppContainer(HostedApp app)
        {
            var appInstance = Decrypt(app, _appInstance);
            return new OutOfProcessAppContainer(_publisher, app, appInstance, GetHostSettings(app));
        }

        AppInstance Decrypt(HostedApp app, AppInstance original)
        {
            // With no password settings, the original instance is returned unchanged.
            var decrypted = original;

            foreach (var setting in app.AvailableSettings.Where(s => s.Type == AppSettingType.Password))
            {
                // The copy is made once, on the first password setting, by serializing and
                // deserializing. Decrypted values therefore go only into the copy and never into
                // the loaded document.
                if (ReferenceEquals(decrypted, original))
                    decrypted = Draritro.Documents.DraritroSerializer.Deserialize<AppInstance>(Draritro.Documents.DraritroSerializer.Serialize(original));

                // Missing or empty password values are left as they are.
                if (original.Settings.TryGetValue(setting.Name, out var value) && !string.IsNullOrEmpty(value))
                    decrypted.Settings[setting.Name] = _portableEncryption.Decrypt(value);
            }

            return decrypted;
        }

        AppHostSettings GetHostSettings(HostedApp app)
        {
            // Stays null for an app without a package.
            string binaryPath = null;

            if (app.Package != null)
            {
                var feed = _store.Load<Data.Documents.Feeds.NuGetFeed>(app.Package.NuGetFeedId);
                // The package is fetched from its NuGet feed and installed if absent, and its
                // binary path is given to the host.
                var package = _packageStore.GetOrInstall(feed, app.Package.PackageId, app.Package.Version, false);
                binaryPath = package.BinaryPath;
            }

            return new AppHostSettings(_appData.GetStorage(_appInstance), binaryPath, _hostingConfiguration.ListenUris, _hostingConfiguration.InstanceName);
        }

        public void SignalStop()
        {
            _log.Debug("Signalling {AppInstanceTitle} to stop...", _appInstance.Title);
            // No flush flag is set and nothing waits; the caller follows up with Stop.
            _stopping = true;
        }

        public void Stop(bool flush)
        {
            _log.Debug("Stopping {AppInstanceTitle} (flushing: {Flush})...", _appInstance.Title, flush);
            // _flush is set before _stopping so that the loop sees the flush request once it
            // notices the stop.
            _flush = flush;
            _stopping = true;

            // Stopping happens in stages: up to 25 seconds with the requested flush, then flushing
            // is cancelled and up to 10 more seconds are allowed, and finally the thread is
            // aborted and the container terminated.
            if (_worker.Join(TimeSpan.FromSeconds(25)) || _stopped)
            {
                _log.Debug("{AppInstanceTitle} stopped", _appInstance.Title);
                return;
            }

            if (flush)
            {
                Log.Warning(
                    "{AppInstanceTitle} could not flush its input queue in the allocated time, stopping...",
                    _appInstance.Title);
                // Clearing the flag lets the loop exit after its current call instead of draining
                // the queue.
                _flush = false;
            }

            if (_worker.Join(TimeSpan.FromSeconds(10)) || _stopped)
            {
                _log.Debug("{AppInstanceTitle} stopped", _appInstance.Title);
                return;
            }

            _log.Warning(
                "Could not stop {AppInstanceTitle} in the allocated time, forcing unload...",
                _appInstance.Title);
            try
            {
                _worker.Abort();
            }
            catch
            {
                // No thanks
            }

            try
            {
                // _appContainer is null when loading failed before the container was created.
                _appContainer?.Terminate();
            }
            catch
            {
                // No thanks
            }
        }

        /// <summary>
        /// Events queued here are picked up by the worker loop ahead of any store read.
        /// </summary>
        public void Send(StructuredEvent evt)
        {
            _directInput.Send(evt);
        }
    }
}
