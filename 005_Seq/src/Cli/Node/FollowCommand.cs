/*
 * Switches an already configured cluster node to the follower role. Run checks that both the
 * config file and the node state file exist. It then builds encryption from the configured storage
 * secret key, reads the state, clears IsLeader and writes the state back to the same path with the
 * same encryption. The other stored settings are written back as read. Errors write the exception
 * and return exit code 1.
 */
using System;
using System.IO;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cluster;
using Seq.Config.Overrides;
using Seq.Features.Encryption;

#pragma warning disable 8509

namespace Seq.Cli.Node;

[Command("node", "follow", "Put this node into the follower role")]
class FollowCommand : Command
{
    const string CommandName = "node";
    const string SubCommandName = "follow";

    readonly StoragePathFeature _storagePath;

    public FollowCommand()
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

            // Role changes apply only to a node that `node setup` has configured, so this case
            // gets its own message and exit code 1 before any state is read.
            if (!File.Exists(_storagePath.Layout.NodeStateFilePath))
            {
                cout.WriteLine("The Seq instance has not been set up as a cluster node. Use `seq node setup` to configure the node first.");
                return 1;
            }

            var configuration = RuntimeConfigurationLoader.Load(_storagePath.Layout);
            var encryption = new SecretKeyEncryption(configuration.Storage.SecretKeyBytes);
            
            var state = ClusterNodeState.Read(_storagePath.Layout.NodeStateFilePath, encryption);
            // Only the role flag changes; it is set to false whether or not the node currently
            // leads, so running the command twice is harmless.
            state.IsLeader = false;
            ClusterNodeState.Write(_storagePath.Layout.NodeStateFilePath, state, encryption);
            return 0;
        }
        catch (Exception ex)
        {
            cout.WriteLine("Could not configure cluster settings");
            cout.WriteLine(ex);
            return 1;
        }
    }
}
