/*
 * Runs local sign-in and license status checks against a metastore seeded as on a first run. The
 * constructor stores the current configuration, the admin user with the first-run password and a
 * server license record. It then builds system settings over that store, and each test opens its
 * own sessions on it. The Collection attribute puts these tests in the migration tests'
 * collection, so xUnit does not run the two in parallel.
 */
using System.Runtime.CompilerServices;
using Seq.Cluster;
using Seq.Config;
using Seq.Data.License.Migrations;
using Seq.Data.Settings;
using Seq.Data.Users;
using Seq.Data.Users.Migrations;
using Seq.Engine.Time;
using Seq.Features.Audit;
using Seq.Features.Encryption;
using Seq.Features.Licensing;
using Seq.Features.Settings;
using Seq.Features.Users;
using Seq.Metastore.Native;
using Seq.Web;

namespace Seq.Tests.Features;

[Collection(nameof(Seq.Tests.Data.MigrationTests))]
public class SignInAndLicenseTests : IDisposable
{
    readonly string _path = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));
    readonly NativeDocumentStore _store;
    readonly SystemSettings _settings;

    /// <summary>
    /// A first run: the stored configuration, then the administrator from the first-run password.
    /// </summary>
    public SignInAndLicenseTests()
    {
        _store = new NativeDocumentStore(Path.Combine(_path, "metastore.flare"));
        using (var session = _store.BeginSession())
        {
            session.Store(new Configuration { Id = Configuration.CurrentConfigurationId });
            new CreateAdminUser(new SeqFirstRunConfig { AdminPassword = "correct horse battery staple" }).Apply(session);
            new CreateServerLicense().Apply(session);
        }

        // An empty override dictionary is passed, so no settings are overridden.
        _settings = new SystemSettings(_store, SettingOverrides.Read(new Dictionary<string, object>(), new SecretKeyEncryption(SecretKeyEncryption.GenerateKey())));
    }

    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_path, true);
    }

    /// <summary>
    /// A node for a standalone server: an empty id and name, nothing to run, nothing happens on a
    /// request to go offline, and no node info to report.
    /// </summary>
    sealed class StandaloneNode : ISeqNode
    {
        public Guid NodeId => Guid.Empty;
        public string InstanceName => "";
        public Task RunAsync() => Task.CompletedTask;
        public void RequestTakeOffline() { }
        public IEnumerable<SeqNodeInfo> GetNodeInfo() => [];
    }

    [Fact]
    public async Task TheAdministratorSignsInWithTheFirstRunPasswordAndAWrongOneIsRefused()
    {
        // The listener is used only by the Active Directory provider, which is not configured here.
        var listener = (UserChangeListener)RuntimeHelpers.GetUninitializedObject(typeof(UserChangeListener));
        ILocalUserAuthenticator authenticator = new LocalUserAuthenticator(_settings, listener);

        using var session = _store.BeginSession();
        // Null is passed for the arguments this local password check does not use. "Admin" and the
        // first-run password match the seeded administrator.
        var user = await authenticator.Authenticate(null!, null!, session, "Admin", "correct horse battery staple", null!);
        Assert.Equal(User.InitialAdminUserId, user.Id);

        // Both the username case and the password differ from the seeded ones, and the refusal
        // carries one generic message rather than saying which part was wrong.
        var refused = await Assert.ThrowsAsync<BadRequestException>(() => authenticator.Authenticate(null!, null!, session, "admin", "battery staple", null!));
        Assert.Equal("Invalid username or password.", refused.Message);
    }

    [Fact]
    public void WithoutALicenseTheFreeLicenseAppliesAndAnAppliedLicenseIsRefused()
    {
        var auditLog = new AuditLog(new SeqAuditConfig(), new AuditStatusTracker(), SystemClock.Instance);
        var tracker = new LicenseStatusTracker(_store, new StandaloneNode(), SystemClock.Instance, _settings, auditLog, null!);
        // With the seeded license record holding no license text, the tracker treats the free
        // single-user license as valid.
        Assert.True(tracker.IsValid);
        Assert.True(tracker.IsComplimentarySingleUser);
        Assert.Equal("You're using the free Individual license.", tracker.StatusDescription);

        using (var session = _store.BeginSession())
        {
            var license = session.Load<Seq.Data.License.License>(Seq.Data.License.License.ServerLicenseId)!;
            // This text carries a signature that cannot be verified. The tracker only re-reads the
            // stored license when Refresh is called below.
            license.LicenseText = "Licensed to: Example\nUsers: 100\nSignature: AAAA";
            session.Store(license);
        }

        tracker.Refresh();
        Assert.False(tracker.IsValid);
        Assert.Equal("The license is invalid: The license signature could not be verified.", tracker.StatusDescription);
    }
}
