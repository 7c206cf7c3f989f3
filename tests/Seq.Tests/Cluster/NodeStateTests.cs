/*
 * The constructor creates a configuration in a fresh storage directory, and each test then runs
 * node commands against it. One test checks that a lone node describes itself as standalone. The
 * other sets the node up as a follower of a peer and checks four things: describe masks the
 * authentication key, the key is absent from the state file's text, the key can still be read back
 * with the storage secret key, and reset returns the node to standalone, after which lead fails.
 */
using Seq.Cli.Features;
using Seq.Cluster;
using Seq.Features.Encryption;
using Seq.Tests.Cli;

namespace Seq.Tests.Cluster;

public class NodeStateTests : IDisposable
{
    readonly string _storage = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));

    public NodeStateTests()
    {
        Assert.Equal(0, SeqCli.Run("config", "create", "--storage", _storage).ExitCode);
    }

    [Fact]
    public void ASingleNodeDescribesItsRoleAsStandalone()
    {
        var (exitCode, output) = SeqCli.Run("node", "describe", "--storage", _storage);

        Assert.Equal(0, exitCode);
        Assert.Contains("Role: Standalone", output);
    }

    [Fact]
    public void ANodeSetUpAsFollowerAndResetIsStandaloneAgain()
    {
        Assert.Equal(0, SeqCli.Run("node", "setup", "--storage", _storage,
            "--cluster-listen", "ws://localhost:6341", "--internal-api", "http://localhost:5341",
            "--peer-cluster", "ws://localhost:6342", "--peer-internal-api", "http://localhost:5342",
            "-k", "shared-key").ExitCode);

        var described = SeqCli.Run("node", "describe", "--storage", _storage).Output;
        Assert.Contains("Role: Follower", described);
        Assert.Contains("Peer Cluster URI: ws://localhost:6342", described);
        Assert.Contains("AuthenticationKey: ***", described);

        // The state file is written with the storage secret key, so the key it holds is not
        // readable in the file, but the node reads it back.
        var key = SeqCli.Run("config", "get", "-k", "storage.secretKey", "--storage", _storage).Output.Trim();
        var nodeStateFilePath = new StorageLayout(_storage).NodeStateFilePath;
        Assert.DoesNotContain("shared-key", File.ReadAllText(nodeStateFilePath));
        // Decoding the base64 storage key gives the bytes that SecretKeyEncryption needs to read
        // the state file back.
        Assert.Equal("shared-key", ClusterNodeState.Read(nodeStateFilePath, new SecretKeyEncryption(Convert.FromBase64String(key))).AuthenticationKey);

        Assert.Equal(0, SeqCli.Run("node", "reset", "--storage", _storage).ExitCode);

        Assert.Contains("Role: Standalone", SeqCli.Run("node", "describe", "--storage", _storage).Output);
        Assert.NotEqual(0, SeqCli.Run("node", "lead", "--storage", _storage).ExitCode);
    }

    public void Dispose()
    {
        if (Directory.Exists(_storage))
            Directory.Delete(_storage, true);
    }
}
