/*
 * Checks the auth show command against a fresh storage directory. It fails while the document
 * store holds no configuration. The test then writes the configuration document and applies the
 * admin-user migration directly through the native store, after which the command prints the
 * enabled provider and the single admin user. The class shares an xUnit collection with the
 * migration tests, so the two never run in parallel, and Dispose removes the temporary storage
 * root.
 */
using Seq.Cli.Features;
using Seq.Config;
using Seq.Data.Settings;
using Seq.Data.Users.Migrations;
using Seq.Metastore.Native;

namespace Seq.Tests.Cli;

[Collection(nameof(Seq.Tests.Data.MigrationTests))]
public class AuthCommandTests : IDisposable
{
    readonly StorageLayout _layout = new(Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n")));

    [Fact]
    public void AuthShowDescribesTheProviderAndUsersOnceTheStorageHoldsThem()
    {
        SeqCli.Run("config", "create", "--storage", _layout.StorageRootPath);

        var (exitCode, output) = SeqCli.Run("auth", "show", "--storage", _layout.StorageRootPath, "--nologo");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("No configuration data exists in the specified storage location.", output);

        // What the first start writes: the configuration, then the administrator from the first-run password.
        using (var store = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare")))
        using (var session = store.BeginSession())
        {
            session.Store(new Configuration { Id = Configuration.CurrentConfigurationId });
            new CreateAdminUser(new SeqFirstRunConfig { AdminPassword = "correct horse battery staple" }).Apply(session);
        }

        (exitCode, output) = SeqCli.Run("auth", "show", "--storage", _layout.StorageRootPath, "--nologo");
        Assert.Equal(0, exitCode);
        // Output is trimmed and split on newlines with each entry trimmed, so a stray carriage
        // return still compares equal; exactly two lines are expected.
        Assert.Equal(["Username/password authentication is enabled", "admin"], output.Trim().Split('\n', StringSplitOptions.TrimEntries));
    }

    public void Dispose()
    {
        if (Directory.Exists(_layout.StorageRootPath))
            Directory.Delete(_layout.StorageRootPath, true);
    }
}
