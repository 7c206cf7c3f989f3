/*
 * Writes a backup of a migrated metastore, changes the store, restores the backup over it and
 * checks that the changes are undone. StartedStore applies every migration found in the assembly
 * of Document, given the config they draw on, so the store holds what those migrations create,
 * including the signal and the single dashboard the test changes. After the signal is removed and
 * the dashboard retitled, the restore brings back both the signal and the title Overview.
 */
using Autofac;
using Seq.Config;
using Seq.Data;
using Seq.Data.Dashboarding;
using Seq.Data.Settings;
using Seq.Data.Signals;
using Seq.Engine.Events;
using Seq.Features.Backups;
using Seq.Features.Encryption;
using Seq.Features.Settings;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Seq.Metastore.Native;

namespace Seq.Tests.Backups;

[Collection(nameof(Seq.Tests.Data.MigrationTests))]
public sealed class BackupTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("seq-backups-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// A started store: the migrations that the server module registers, applied once.
    /// </summary>
    NativeDocumentStore StartedStore(IPortableEncryption encryption)
    {
        var config = new SeqConfig { FirstRun = { AdminPassword = "correct horse battery staple" } };
        var builder = new ContainerBuilder();
        // Each migration type is registered with metadata holding its type and the values of its
        // MigrationAttribute.
        builder.RegisterAssemblyTypes(typeof(Document).Assembly)
            .As<IMigration>()
            .WithMetadata("Type", t => t)
            .WithMetadataFrom<MigrationAttribute>();
        builder.RegisterInstance(encryption);
        builder.Register(_ => config.Api);
        builder.Register(_ => config.FirstRun);
        builder.Register(_ => config.Metastore);
        using var container = builder.Build();

        var store = new NativeDocumentStore(Path.Combine(_root, "metastore.flare"));
        store.Migrate(new MigrationList(container.Resolve<IEnumerable<Lazy<IMigration, MigrationMetadata>>>(
            new TypedParameter(typeof(IEventStore), null))));
        return store;
    }

    [Fact]
    public async Task ABackupIsWrittenAndRestoredOverLaterChanges()
    {
        var encryption = new SecretKeyEncryption(SecretKeyEncryption.GenerateKey());
        using var store = StartedStore(encryption);
        var settings = new SystemSettings(store, SettingOverrides.Read(new Dictionary<string, object>(), encryption));
        var writer = new BackupWriter(new BackupFileSet(Path.Combine(_root, "Backups"), settings, "test"), encryption, store);

        // A second backup for the same time writes nothing and returns false; suppressCleanup
        // keeps the written file in place.
        Assert.True(writer.TryBackupNow(CancellationToken.None, new DateTime(2026, 12, 13), out var backupFile, suppressCleanup: true));
        Assert.False(writer.TryBackupNow(CancellationToken.None, new DateTime(2026, 12, 13), out _, suppressCleanup: true));

        using (var session = store.BeginSession())
        {
            session.Remove(session.Load<Signal>("signal-m33301")!);
            var dashboard = session.LoadAll<Dashboard>().Single();
            dashboard.Title = "Changed";
            session.Store(dashboard);
        }

        // Restores into the same store that was changed, with apps left disabled.
        await new BackupReader(Path.Combine(_root, "Packages"), Path.Combine(_root, "Backups"), encryption, store, new SeqAppHostConfig())
            .RestoreFromAsync(backupFile!, enableApps: false);

        using (var session = store.BeginSession())
        {
            Assert.True(session.TryLoad<Signal>("signal-m33301", out _));
            Assert.Equal("Overview", session.LoadAll<Dashboard>().Single().Title);
        }
    }
}
