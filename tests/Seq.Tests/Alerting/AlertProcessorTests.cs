using System.Collections.Concurrent;
using Autofac;
using Seq.Data.Alerting;
using Seq.Data.Shared;
using Seq.Engine.Broadcast;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Engine.Storage;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Features.Alerting;
using Seq.Features.Apps.Runner;
using Seq.Metastore;
using Seq.Metastore.Native;
using Seq.Web.Host;

namespace Seq.Tests.Alerting;

[Collection(nameof(Seq.Tests.Data.MigrationTests))]
public sealed class AlertProcessorTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("seq-alerts-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Time moves on by what the processor sleeps, so its start-up wait and check interval pass at
    /// once.
    /// </summary>
    sealed class SteppingClock : IClock
    {
        readonly Lock _sync = new();
        DateTime _now = DateTime.UtcNow;

        public DateTime UtcNow { get { using (_sync.EnterScope()) return _now; } }
        public Instant MonotonicNow => SystemClock.Instance.MonotonicNow;
        public void Sleep(TimeSpan duration) { using (_sync.EnterScope()) _now += duration; Thread.Sleep(1); }
        public Task DelayAsync(TimeSpan delay) => Task.CompletedTask;
    }

    /// <summary>
    /// The app host is an outside program: the notifications handed to the runner are recorded.
    /// </summary>
    sealed class RecordingAppRunner : IAppRunner
    {
        public BlockingCollection<(string AppInstanceId, StructuredEvent Event)> Invocations { get; } = new();
        public void Invoke(string appInstanceId, StructuredEvent evt, IReadOnlyDictionary<string, string>? settingOverrides = null) => Invocations.Add((appInstanceId, evt));
        public void Activate(CancellationToken cancellationToken = default) { }
        public void Deactivate(CancellationToken cancellationToken = default) { }
        public void Dispose() { }
        public void UnloadInputs() { }
        public void Load(string appInstanceId) { }
        public void Unload(string appInstanceId) { }
        public void Reload(string appInstanceId) { }
        public AppInstanceMetrics GetMetrics(string appInstanceId) => throw new NotSupportedException();
    }

    /// <summary>
    /// The stand-in storage library evaluates no aggregate query, so no alert can fire over stored
    /// events here: this follows an alert whose check the engine refuses through to its channels.
    /// </summary>
    [Fact]
    public void AnAlertWhoseCheckFailsNotifiesItsChannelsOfTheFailureAndIsSuppressed()
    {
        var clock = new SteppingClock();
        using var engine = new StorageEngine(Path.Combine(_root, "stream.flare"));
        var events = new EventStore(engine, new BroadcastChannel());

        using var store = new NativeDocumentStore(Path.Combine(_root, "metastore.flare"));
        using (var session = store.BeginSession())
        {
            var alert = new Alert("Errors", TimeSpan.FromMinutes(1), [new Column("count(*)", "count")], "Bogus(count) > 0", DataSource.Stream, []) { Id = "alert-1" };
            alert.NotificationChannels.Add(new NotificationChannel("channel-1", "appinstance-1"));
            session.Store(alert);
        }

        var appRunner = new RecordingAppRunner();
        var builder = new ContainerBuilder();
        builder.RegisterType<AlertProcessor>().SingleInstance();
        builder.RegisterType<AlertNotifier>().As<IAlertNotifier>();
        builder.RegisterInstance(new HostingConfiguration("https://seq.example.com/", "test"));
        builder.RegisterInstance(appRunner).As<IAppRunner>();
        builder.RegisterInstance(new DataStore(events, clock)).As<IDataStore>();
        builder.RegisterInstance(store).As<Seq.Metastore.DocumentStore>();
        builder.RegisterInstance(clock).As<IClock>();
        builder.RegisterType<WorkerPool>().SingleInstance();
        using var container = builder.Build();

        var processor = container.Resolve<AlertProcessor>();
        processor.Activate();
        try
        {
            Assert.True(appRunner.Invocations.TryTake(out var notification, TimeSpan.FromSeconds(30)));
            Assert.Equal("appinstance-1", notification.AppInstanceId);
            Assert.Equal(AlertNotifier.TopLevelAlertEventType, notification.Event.EventType);
            Assert.Equal("Alert condition triggered by Errors", notification.Event.Message);
            Assert.NotEmpty(Assert.IsType<string[]>(notification.Event.Properties["Failures"]));
            Assert.Null(notification.Event.Properties["Source"]);
        }
        finally
        {
            processor.Deactivate();
        }

        using (var session = store.BeginSession())
        {
            var activity = session.Load<AlertActivity>(AlertActivity.ActivityIdForAlert("alert-1"))!;
            Assert.NotEmpty(activity.LastCheckFailures!);
            Assert.False(activity.LastCheckTriggered);
            Assert.NotNull(activity.SuppressedUntil);
        }
    }
}
