/*
 * Installs an app from a local package feed written into a temporary folder and runs it through
 * the real app runner and its out-of-process host. The package's definition names /bin/cat as the
 * executable, so whatever the runner sends the app comes straight back as the app's output and is
 * ingested through the app instance's input. The test sends one event, then polls the instance's
 * metrics until an ingested event shows up or 30 seconds pass, and checks that one event went each
 * way.
 */
using System.IO.Packaging;
using Autofac;
using Seq.Config;
using Seq.Data.Apps;
using Seq.Data.Feeds;
using Seq.Data.Inputs;
using Seq.Engine.Broadcast;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Engine.Storage;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Features.Apps.Inputs;
using Seq.Features.Apps.Runner;
using Seq.Features.Apps.Runner.OutOfProcess;
using Seq.Features.Apps.Storage;
using Seq.Features.Backups;
using Seq.Features.Encryption;
using Seq.Features.Installation;
using Seq.Metastore.Native;
using Seq.Util.Autofac;
using Seq.Web.Host;

namespace Seq.Tests.Apps;

[Collection(nameof(Seq.Tests.Data.MigrationTests))]
public sealed class AppRunnerTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("seq-apps-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// An app package whose definition runs `cat`, so each event sent to the app comes straight
    /// back as the app's output.
    /// </summary>
    string WriteEchoAppFeed()
    {
        var feedPath = Directory.CreateDirectory(Path.Combine(_root, "feed")).FullName;
        // System.IO.Packaging writes the zip container that a .nupkg file is; the file name
        // carries the same id and version as the nuspec below.
        using var package = Package.Open(Path.Combine(feedPath, "Echo.1.0.0.nupkg"), FileMode.Create);
        var nuspec = package.CreatePart(new Uri("/Echo.nuspec", UriKind.Relative), "application/xml");
        using (var writer = new StreamWriter(nuspec.GetStream()))
            writer.Write("<package xmlns=\"http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd\"><metadata><id>Echo</id><version>1.0.0</version></metadata></package>");
        var definition = package.CreatePart(new Uri("/lib/net10.0/echo.d.json", UriKind.Relative), "application/json");
        using (var writer = new StreamWriter(definition.GetStream()))
            writer.Write("{\"name\": \"Echo\", \"executable\": \"/bin/cat\", \"settings\": {}}");
        return feedPath;
    }

    [Fact]
    public void AnInstalledAppIsRunAndWhatItWritesIsIngestedThroughItsInput()
    {
        // A fresh key for each run, shared by the package store and the container's
        // IPortableEncryption.
        var encryption = new SecretKeyEncryption(SecretKeyEncryption.GenerateKey());
        using var engine = new StorageEngine(Path.Combine(_root, "stream.flare"));
        var events = new EventStore(engine, new BroadcastChannel());
        var dataStore = new DataStore(events, SystemClock.Instance);
        using var store = new NativeDocumentStore(Path.Combine(_root, "metastore.flare"));

        var builder = new ContainerBuilder();
        builder.RegisterSource(new UowRegistrationSource());
        builder.RegisterType<AppRunner>().As<IAppRunner>().SingleInstance();
        builder.RegisterType<RunningApp>();
        builder.Register(_ => AppGenericHost.CreateHostExecutable()).As<IHostExecutable>().SingleInstance();
        builder.Register(_ => new AppPackageStore(Path.Combine(_root, "Packages"), encryption));
        builder.Register(_ => new AppData(Path.Combine(_root, "AppData"))).As<IAppData>();
        // As a single instance, the channel that the test activates is the same one the running
        // app's output reaches.
        builder.Register(_ => new InputChannel(events, dataStore, () => 256 * 1024, SystemClock.Instance, new SeqStorageConfig())).SingleInstance();
        builder.RegisterInstance(new HostingConfiguration("https://seq.example.com/", "test"));
        builder.RegisterInstance(encryption).As<IPortableEncryption>();
        builder.RegisterInstance(store).As<Seq.Metastore.DocumentStore>();
        builder.RegisterInstance(dataStore).As<IDataStore>();
        builder.RegisterType<BroadcastChannel>().SingleInstance();
        builder.RegisterType<WorkerPool>().SingleInstance();
        builder.RegisterInstance(new SeqAppHostConfig());
        using var container = builder.Build();

        using (var session = store.BeginSession())
        {
            session.Store(new NuGetFeed("local", WriteEchoAppFeed()) { Id = "nugetfeed-local" });
            // Installs with a separate offline runner rather than the container's runner; the call
            // blocks until the install finishes, inside the same session that stores the feed and
            // the instance.
            var app = new AppPackageInstaller(new OfflineAppRunner(), container.Resolve<AppPackageStore>(), session, container.Resolve<IHostExecutable>(), new SeqAppHostConfig())
                .InstallPackageAsync("nugetfeed-local", "Echo", null!).GetAwaiter().GetResult();
            // This instance id is what Invoke and GetMetrics use below.
            session.Store(new AppInstance("Echo", app.Id!) { Id = "appinstance-echo", Settings = new(), InputSettings = new InputSettings() });
        }

        var inputChannel = container.Resolve<InputChannel>();
        var appRunner = container.Resolve<IAppRunner>();
        // Both are started before the event is sent and are stopped in the finally block, the
        // runner first.
        inputChannel.Activate(CancellationToken.None);
        appRunner.Activate();
        try
        {
            appRunner.Invoke("appinstance-echo", new StructuredEvent(DateTime.UtcNow, 1, null, "Error", null, "Boom", "Boom",
                new Dictionary<string, object?>(), [], null, null, null, null, null, null, null, null, null));

            var deadline = DateTime.UtcNow.AddSeconds(30);
            AppInstanceMetrics metrics;
            // metrics keeps the last reading, so the asserts see either the one with an ingested
            // event or the one taken at the deadline.
            while ((metrics = appRunner.GetMetrics("appinstance-echo")).InputMetrics.IngestedEvents.RatePerMinute == 0 && DateTime.UtcNow < deadline)
                Thread.Sleep(100);

            Assert.True(metrics.IsRunning);
            // Exactly one event was sent to the app and exactly one came back through its input.
            Assert.Equal(1, metrics.OutputDispatchedEvents.RatePerMinute);
            Assert.Equal(1, metrics.InputMetrics.IngestedEvents.RatePerMinute);
        }
        finally
        {
            appRunner.Deactivate();
            inputChannel.Deactivate();
        }
    }
}
