using Seq.Cli.Features;
using Seq.Cluster;
using Seq.Features.Encryption;
using Seq.Tests.Cli;

namespace Seq.Tests.Cluster;

public class NodeStateTests : IDisposable
{
    readonly string _storage = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));

    [Fact]
    public void ANodeSetUpAsFollowerAndResetIsStandaloneAgain()
    {
        Assert.Equal(0, SeqCli.Run("config", "create", "--storage", _storage).ExitCode);
        var key = SeqCli.Run("config", "get", "-k", "storage.secretKey", "--storage", _storage).Output.Trim();
        var encryption = new SecretKeyEncryption(Convert.FromBase64String(key));
        var layout = new StorageLayout(_storage);

        // The state that `node setup` writes: a follower with its peer's addresses.
        ClusterNodeState.Write(layout.NodeStateFilePath, new ClusterNodeState
        {
            ClusterListenUri = "ws://localhost:6341",
            InternalApiUri = "http://localhost:5341",
            PeerClusterUri = "ws://localhost:6342",
            PeerInternalApiUri = "http://localhost:5342",
            AuthenticationKey = "shared",
            IsLeader = false
        }, encryption);

        var state = ClusterNodeState.Read(layout.NodeStateFilePath, encryption);
        Assert.False(state.IsLeader);
        Assert.Equal("ws://localhost:6342", state.PeerClusterUri);
        Assert.DoesNotContain("shared", File.ReadAllText(layout.NodeStateFilePath));

        Assert.Equal(0, SeqCli.Run("node", "reset", "--storage", _storage).ExitCode);

        // A node with no state file starts standalone.
        Assert.False(File.Exists(layout.NodeStateFilePath));
    }

    public void Dispose()
    {
        if (Directory.Exists(_storage))
            Directory.Delete(_storage, true);
    }
}
