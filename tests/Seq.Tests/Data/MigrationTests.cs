/*
 * Checks that the metastore migrations create the default documents once and leave them alone
 * afterwards, against real storage in a temporary folder that each test instance gets fresh and
 * that Dispose deletes. Start builds an Autofac container of every migration type plus the
 * settings they depend on, opens the native event storage and a document store, and migrates it,
 * optionally only below a migration order. RunServer starts the built program as a child process
 * on the same folder. Snapshot reads every document of the native metastore into a key-to-value
 * map, so two states can be compared whole.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Autofac;
using Seq.Cli.Features;
using Seq.Config;
using Seq.Data;
using Seq.Data.Dashboarding;
using Seq.Data.Inputs;
using Seq.Data.Queries;
using Seq.Data.Security;
using Seq.Data.Settings;
using Seq.Data.Signals;
using Seq.Data.Storage;
using Seq.Data.Users;
using Seq.Engine.Broadcast;
using Seq.Engine.Cluster;
using Seq.Engine.Events;
using Seq.Features.Settings;
using Seq.Features.Encryption;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Seq.Metastore.Native;
using Seq.Metastore.Postgres;
using Seq.Tests.DocumentStore;

namespace Seq.Tests.Data;

/// <summary>
/// Runs apart from the tests that start the program in child processes: a child briefly holds
/// the native store's lock between its fork and exec, and a store reopened then is refused.
/// </summary>
[CollectionDefinition(nameof(MigrationTests), DisableParallelization = true)]
public class MigrationTestsCollection;

[Collection(nameof(MigrationTests))]
public class MigrationTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own storage root, so no test sees another's
    /// documents.
    /// </summary>
    readonly StorageLayout _layout = new(Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n")));

    public void Dispose()
    {
        // Directory.Delete throws on a missing folder, and a test that fails early may never have
        // created one.
        if (Directory.Exists(_layout.StorageRootPath))
            Directory.Delete(_layout.StorageRootPath, true);
    }

    /// <summary>
    /// Opens the event store and the metastore where the program keeps them and applies the
    /// migrations that the server module registers, resolved with the node's event store, up to
    /// the given order.
    /// </summary>
    void Start(SeqConfig config, Func<Seq.Metastore.DocumentStore>? openMetastore = null, int beforeOrder = int.MaxValue)
    {
        // Every concrete IMigration type in the data assembly is registered with its own type as
        // "Type" metadata and the rest read from its MigrationAttribute. Resolving them as Lazy
        // with MigrationMetadata exposes Order before any migration is constructed.
        var builder = new ContainerBuilder();
        builder.RegisterAssemblyTypes(typeof(Seq.Data.Document).Assembly)
            .As<IMigration>()
            .WithMetadata("Type", t => t)
            .WithMetadataFrom<MigrationAttribute>();
        builder.RegisterInstance(new SecretKeyEncryption(SecretKeyEncryption.GenerateKey())).As<IPortableEncryption>();
        // The config sections are registered so migrations can take them as constructor
        // dependencies; FirstRun carries the admin password that the test without one shows is
        // required.
        builder.Register(_ => config.Api);
        builder.Register(_ => config.FirstRun);
        builder.Register(_ => config.Metastore);

        using var container = builder.Build();
        // The using declarations are disposed in reverse order: document store first, then this
        // storage, then the container.
        using var storage = new NativeStorage(_layout.StreamPath, new StorageNodeConfiguration(StorageNodeType.Standalone, "test"), new byte[32], new BroadcastChannel(), null!);
        // The TypedParameter supplies this storage's event store to any migration whose
        // constructor takes an IEventStore. The filter is strict: with beforeOrder 800, a
        // migration of order 799 runs and one of 800 does not, and the default int.MaxValue keeps
        // every order below it.
        var migrations = new MigrationList(container.Resolve<IEnumerable<Lazy<IMigration, MigrationMetadata>>>(
            new TypedParameter(typeof(IEventStore), storage.EventStore)).Where(m => m.Metadata.Order < beforeOrder));

        // The Postgres test passes its own opener here; otherwise this is the same native file
        // that Snapshot and the tests open.
        using var store = openMetastore?.Invoke() ?? new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare"));
        store.Migrate(migrations);
    }

    /// <summary>
    /// Runs the program's server on the storage folder until its health check answers, then stops
    /// it as an interrupt would.
    /// </summary>
    void RunServer()
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
        // server can bind that port itself.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Seq.dll"));
        foreach (var arg in new[] { "run", "--storage=" + _layout.StorageRootPath, $"--listen=http://localhost:{port}" })
            start.ArgumentList.Add(arg);
        start.Environment["SEQ_FIRSTRUN_ADMINPASSWORD"] = "correct horse battery staple";
        using var server = Process.Start(start)!;
        // Both redirected streams are drained asynchronously so the child never blocks writing to
        // a full pipe.
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // ContinueWith turns a refused connection into false instead of an exception, so the loop
        // keeps polling every 200 ms. It stops failing the test if the process has exited or 60
        // seconds have passed.
        while (!http.GetAsync($"http://localhost:{port}/health").ContinueWith(t => t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode).Result)
        {
            Assert.False(server.HasExited, "The server stopped before it answered.");
            Assert.True(DateTime.UtcNow < deadline, "The server did not answer in time.");
            Thread.Sleep(200);
        }

        // Sends SIGTERM through the kill command, so this needs a Unix-like host; the test then
        // requires an exit code of 0 within 30 seconds.
        Process.Start("kill", ["-TERM", server.Id.ToString()])!.WaitForExit();
        Assert.True(server.WaitForExit(30_000));
        Assert.Equal(0, server.ExitCode);
    }

    /// <summary>
    /// The nested initializer sets AdminPassword on the FirstRun object that a new SeqConfig
    /// already holds rather than replacing it.
    /// </summary>
    static SeqConfig WithAdminPassword() => new() { FirstRun = { AdminPassword = "correct horse battery staple" } };

    Dictionary<string, string> Snapshot()
    {
        using var store = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare"));
        using var session = store.BeginSession();
        // Values are read as plain objects, and the whole map is compared with Assert.Equal
        // between runs.
        return session.UnsafeEnumerate<object>().ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    [Fact]
    public void FirstStartCreatesTheDefaultsAndASecondStartLeavesThemAsTheyAre()
    {
        RunServer();
        var afterFirst = Snapshot();

        using (var store = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare")))
        using (var session = store.BeginSession())
        {
            var signals = session.LoadAll<Signal>().ToDictionary(s => s.Id!);
            Assert.Equal(["signal-m20231011", "signal-m20231211", "signal-m33301", "signal-m33302", "signal-m33303"], signals.Keys.Order());
            Assert.Equal("@Level", signals["signal-m33301"].ExplicitGroupName);
            Assert.All(signals.Values, s => Assert.True(s.RequiresIndex));

            Assert.Equal("Overview", Assert.Single(session.LoadAll<Dashboard>()).Title);
            Assert.Equal(4, session.LoadAll<Query>().Count());
            Assert.True(session.TryLoad<ApiKey>(ApiKey.DefaultApiKeyId, out _));
            Assert.NotEmpty(session.LoadAll<Role>());
            // Only built-in indexes are counted, those that are event-type or
            // performance-critical, so user-made indexes would not change the expected 3.
            Assert.Equal(3, session.LoadAll<ExpressionIndex>().Count(i => BuiltInExpressionIndexes.IsEventType(i) || BuiltInExpressionIndexes.IsPerformanceCritical(i)));

            var configuration = session.Load<Configuration>("configuration-current")!;
            Assert.True(configuration.IsAuthenticationEnabled);
            // The three m333 signals are the new-user defaults; the two older signals exist but
            // are not among them.
            Assert.Equal(["signal-m33301", "signal-m33302", "signal-m33303"], configuration.NewUserShowSignalIds!.Split(',').Order());

            var admin = session.Load<User>(User.InitialAdminUserId)!;
            Assert.Equal("admin", admin.Username);
            Assert.True(admin.MustChangePassword);
            Assert.NotNull(admin.Password);

            var applied = store.ExportMigrationState().AppliedMigrations;
            Assert.Contains("Configure default signals", applied.Keys);
            Assert.Contains("Create the shared overview dashboard", applied.Keys);
        }

        // The second run must leave every key and value exactly as the first run left them.
        RunServer();

        Assert.Equal(afterFirst, Snapshot());
    }

    [PostgresFact]
    public void AFreshPostgresMetastoreIsMigratedAndItsDefaultSignalsCarryTheirIds()
    {
        using var schema = new TemporarySchema();
        // A local function, so Start and the check below each open their own store on the same
        // temporary schema.
        Seq.Metastore.DocumentStore Open() => new PostgresDocumentStore(PostgresFactAttribute.ConnectionString!, schema.Name);
        Start(WithAdminPassword(), Open);

        using var store = Open();
        using var session = store.BeginSession();
        Assert.Equal(["signal-m20231011", "signal-m20231211", "signal-m33301", "signal-m33302", "signal-m33303"], session.LoadAll<Signal>().Select(s => s.Id!).Order());
    }

    [Fact]
    public void AFirstStartWithoutAnAdminPasswordFailsAndIsAppliedOnceOneIsGiven()
    {
        // Without an admin password the run throws, and the message names the missing setting. The
        // checks below require that the admin migration is not recorded and no admin user exists,
        // so the later run with a password can still apply it.
        var failure = Assert.Throws<InvalidOperationException>(() => Start(new SeqConfig()));
        Assert.Contains("firstRun.adminPassword", failure.Message);

        using (var store = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare")))
        {
            Assert.DoesNotContain("Create the Administrator account", store.ExportMigrationState().AppliedMigrations.Keys);
            using var session = store.BeginSession();
            Assert.Null(session.Load<User>(User.InitialAdminUserId));
        }

        Start(WithAdminPassword());

        var afterSecond = Snapshot();
        Assert.Contains(User.InitialAdminUserId, afterSecond.Keys);
        Assert.Contains("signal-m33301", afterSecond.Keys);
    }

    [Fact]
    public void AnApiKeyHoldingSetupKeepsItsAdministrativeAccessAfterTheUpgrade()
    {
        Start(WithAdminPassword(), beforeOrder: 800);

        using (var store = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare")))
        using (var session = store.BeginSession())
        {
            var apiKey = new ApiKey("Setup") { Id = "apikey-setup" };
#pragma warning disable CS0612, CS0618
            apiKey.AssignedPermissions.Add(Permission.Setup);
#pragma warning restore CS0612, CS0618
            session.Store(apiKey);
        }

        Start(WithAdminPassword());

        using (var store = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare")))
        using (var session = store.BeginSession())
        {
            // After the remaining migrations, Setup has been replaced by the Project, System and
            // Organization permissions.
            Assert.Equal([Permission.Project, Permission.System, Permission.Organization], session.Load<ApiKey>("apikey-setup")!.AssignedPermissions.Order());
        }
    }

    [Fact]
    public void DeletingADefaultSignalClearsItFromTheNewUserDefaults()
    {
        Start(WithAdminPassword());

        using var store = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare"));
        using var session = store.BeginSession();
        // DeletionPlan resolves its policies from this container: every closed IDeletionPolicy
        // implementation, the open session, and the singletons that policies depend on.
        var builder = new ContainerBuilder();
        builder.RegisterAssemblyTypes(typeof(Document).Assembly)
            .AsClosedTypesOf(typeof(IDeletionPolicy<>));
        builder.RegisterInstance(session).As<DocumentSession>();
        builder.RegisterType<Seq.Features.Alerting.AlertProcessor>().SingleInstance();
        builder.Register(_ => new SystemSettings(store, SettingOverrides.Read(new Dictionary<string, object>(), new SecretKeyEncryption(SecretKeyEncryption.GenerateKey()))))
            .SingleInstance();
        using var container = builder.Build();

        var plan = new DeletionPlan(session, container);
        Assert.True(plan.TryScheduleRemove(session.Load<Signal>("signal-m33302")!, out _));
        plan.Apply();

        Assert.Null(session.Load<Signal>("signal-m33302"));
        var configuration = session.Load<Configuration>("configuration-current")!;
        // Removing signal-m33302 takes the new-user defaults from three ids to the remaining two.
        Assert.Equal(["signal-m33301", "signal-m33303"], configuration.NewUserShowSignalIds!.Split(',').Order());
    }
}
