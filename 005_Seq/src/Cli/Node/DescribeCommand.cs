/*
 * Prints this node's cluster role and settings. Run first requires the config file to exist. It
 * loads the runtime configuration to get the storage secret key and builds an encryption object
 * from it. It passes that object to DescribeNode, which reads the node state file with it. A
 * missing node state file is reported as the standalone role. Any failure is caught, written to
 * the same output with the exception, and returns exit code 1.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Cluster;
using Seq.Config.Overrides;
using Seq.Features.Encryption;

#pragma warning disable 8509

namespace Seq.Cli.Node;

[Command("node", "describe", "Describe the cluster role of this node")]
class DescribeCommand : Command
{
    const string CommandName = "node";
    const string SubCommandName = "describe";

    readonly StoragePathFeature _storagePath;

    /// <summary>
    /// The instance name feature is enabled first because the storage path feature is built from
    /// it; its Layout then supplies both the config file path and the node state file path.
    /// </summary>
    public DescribeCommand()
    {
        var instanceName = Enable<InstanceNameFeature>();
        _storagePath = Enable(new StoragePathFeature(instanceName));
    }

    protected override int Run(TextWriter cout)
    {
        if (cout == null) throw new ArgumentNullException(nameof(cout));

        try
        {
            if (!File.Exists(_storagePath.Layout.ConfigFilePath))
            {
                cout.WriteLine("The `Seq.json` config file has not yet been created. Run the server, or use `seq config create` to set this up before working with the `node` command.");
                return 1;
            }

            // The configuration is loaded only to get the storage secret key, which the node state
            // file is read with.
            var configuration = RuntimeConfigurationLoader.Load(_storagePath.Layout);
            var encryption = new SecretKeyEncryption(configuration.Storage.SecretKeyBytes);
            DescribeNode(_storagePath.Layout.NodeStateFilePath, encryption, cout);
            return 0;
        }
        catch (Exception ex)
        {
            cout.WriteLine("Could not describe node role");
            cout.WriteLine(ex);
            return 1;
        }
    }

    static void DescribeNode(string clusterStateFilePath, IPortableEncryption encryption, TextWriter cout)
    {
        if (clusterStateFilePath == null) throw new ArgumentNullException(nameof(clusterStateFilePath));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));
        if (cout == null) throw new ArgumentNullException(nameof(cout));

        // No node state file means setup was never run or reset deleted it, so the node is
        // reported as standalone rather than as an error.
        if (!File.Exists(clusterStateFilePath))
        {
            cout.WriteLine("Role: Standalone");
            return;
        }

        var state = ClusterNodeState.Read(clusterStateFilePath, encryption);
        cout.WriteLine($"Role: {(state.IsLeader ? "Leader" : "Follower")}");
        cout.WriteLine($"Name: {state.NodeName ?? "<empty>"}");
        cout.WriteLine($"Cluster Listen URI: {state.ClusterListenUri}");
        cout.WriteLine($"Internal API URI: {state.InternalApiUri}");
        cout.WriteLine($"Peer Cluster URI: {state.PeerClusterUri}");
        cout.WriteLine($"Peer Internal API URI: {state.PeerInternalApiUri}");
        // The key itself is never printed; the output shows only whether one is stored.
        cout.WriteLine($"AuthenticationKey: { (state.AuthenticationKey == null ? "<empty>" : "***") }");
    }
}
