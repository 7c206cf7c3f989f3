/*
 * Runs the alert processor end to end over a real event store and document store kept in a
 * temporary folder. Three events are stored, and an alert that counts Error events over one-minute
 * windows and fires when the count exceeds one is saved with one notification channel. The
 * processor is resolved from an Autofac container whose app runner only records what it is handed,
 * and whose stepping clock lets the processor's waits pass at once. The test waits for one
 * notification, checks its message and payload, and then checks that the alert's stored activity
 * marks the last check as triggered.
 */
using System.Collections.Concurrent;
using Autofac;
using Seq.Data.Alerting;
using Seq.Data.Shared;
using Seq.Engine;
using Seq.Engine.Broadcast;
using Seq.Engine.Events;
using Seq.Engine.Flat;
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

/// <summary>
/// Sharing the MigrationTests xUnit collection means these tests never run in parallel with the
/// tests in that collection.
/// </summary>
[Collection(nameof(Seq.Tests.Data.MigrationTests))]
public sealed class AlertProcessorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose deletes
    /// with everything in it.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("seq-alerts-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Time moves on by what the processor sleeps, so its start-up wait and check interval pass at
    /// once.
    /// </summary>
    sealed class SteppingClock : IClock
    {
        readonly Lock _sync = new();
        /// <summary>
        /// Starts at the real current time, so the events stamped relative to it fall inside the
        /// first checked minute.
        /// </summary>
        DateTime _now = DateTime.UtcNow;

        public DateTime UtcNow { get { using (_sync.EnterScope()) return _now; } }
        /// <summary>
        /// Only wall-clock time is stepped; monotonic time still comes from the system clock.
        /// </summary>
        public Instant MonotonicNow => SystemClock.Instance.MonotonicNow;
        /// <summary>
        /// Besides moving the time on, it really pauses for a millisecond, so a loop that keeps
        /// calling Sleep still gives up its thread.
        /// </summary>
        public void Sleep(TimeSpan duration) { using (_sync.EnterScope()) _now += duration; Thread.Sleep(1); }
        public Task DelayAsync(TimeSpan delay) => Task.CompletedTask;
    }

    /// <summary>
    /// The app host is an outside program: the notifications handed to the runner are recorded.
    /// </summary>
    sealed class RecordingAppRunner : IAppRunner
    {
        /// <summary>
        /// A blocking collection lets the test thread wait, with a timeout, for an invocation made
        /// on the processor's own thread.
        /// </summary>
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

    [Fact]
    public void AnAlertFiresOverStoredEventsAndNotifiesItsChannel()
    {
        var clock = new SteppingClock();
        using var engine = new StorageEngine(Path.Combine(_root, "stream.flare"));
        var events = new EventStore(engine, new BroadcastChannel());
        // The first check, once the processor's start-up wait has passed, covers the minute before now.
        events.Add(new[] { (-20, "Error"), (-15, "Warning"), (-10, "Error") }
            .Select(e => (EventEncoder.Encode(new StructuredEvent(clock.UtcNow.AddSeconds(e.Item1), 0, null, e.Item2, null, "Request failed", null,
                new Dictionary<string, object?>(), [], null, null, null, null, null, null, null, null, null)), StorageSchema.Stream)).ToArray());

        using var store = new NativeDocumentStore(Path.Combine(_root, "metastore.flare"));
        using (var session = store.BeginSession())
        {
            // The fixed Id is what the activity record is looked up by at the end.
            var alert = new Alert("Errors", TimeSpan.FromMinutes(1), [new Column("count(*)", "count")], "count > 1", DataSource.Stream, []) { Id = "alert-1" };
            alert.UpdateWhereClause("@Level = 'Error'");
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
            // Fails the test if no notification arrives within 30 real seconds.
            Assert.True(appRunner.Invocations.TryTake(out var notification, TimeSpan.FromSeconds(30)));
            Assert.Equal("appinstance-1", notification.AppInstanceId);
            Assert.Equal("Alert condition triggered by Errors", notification.Event.Message);
            Assert.Null(notification.Event.Properties["Failures"]);
            var source = Assert.IsType<Dictionary<string, object>>(notification.Event.Properties["Source"]);
            // The last cell of the last result row is the count of the two Error events, as a
            // decimal.
            Assert.Equal(2m, Assert.IsType<object[][]>(source["Results"])[^1][^1]);
        }
        finally
        {
            processor.Deactivate();
        }

        using (var session = store.BeginSession())
            Assert.True(session.Load<AlertActivity>(AlertActivity.ActivityIdForAlert("alert-1"))!.LastCheckTriggered);
    }
}
