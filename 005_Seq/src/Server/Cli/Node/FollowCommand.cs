/*
 * Switches this node to the follower role by clearing IsLeader in its node state file. It reads
 * the storage secret key from the config to build the encryption, reads and decrypts the state,
 * changes that one flag and writes the state back. Every other field is written back as it was
 * read. It needs both the config file and the node state file, and prints guidance and returns 1
 * if either is missing.
 */
using System;
using System.IO;
using Seq.Cluster;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Config;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Cli.Node
{
    [Command(CommandName, SubCommandName, "Put this node into the follower role")]
    class FollowCommand : Command
    {
        const string
            CommandName = "node",
            SubCommandName = "follow";

        readonly StoragePathFeature _storagePath;

        public FollowCommand()
        {
            var instanceNameFeature = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceNameFeature));
        }

        protected override int Run(TextWriter cout)
        {
            // This check is outside the try, so a null writer is not passed to the catch block's
            // WriteLine calls.
            if (cout == null) throw new ArgumentNullException(nameof(cout));

            try
            {
                if (!File.Exists(_storagePath.Layout.ConfigFilePath))
                {
                    cout.WriteLine("The `Seq.json` config file has not yet been created. Run the server, " +
                                   "or use `seq config create` to set this up before working with the `node` command.");
                    return 1;
                }

                // Unlike describe, a missing state file is an error here, because there is no
                // existing state to modify; `node setup` creates it.
                if (!File.Exists(_storagePath.Layout.NodeStateFilePath))
                {
                    cout.WriteLine("The Seq instance has not been set up as a cluster node. Use `seq node setup` to " +
                                   "configure the node first.");
                    return 1;
                }

                var config = SeqConfig.Read(_storagePath.Layout.ConfigFilePath);
                var encryption = new SecretKeyEncryption(config.Storage.SecretKeyBytes);
                var nodeState = ClusterNodeState.Read(_storagePath.Layout.NodeStateFilePath, encryption);
                nodeState.IsLeader = false;
                // The state is written back with the same encryption it was read with.
                ClusterNodeState.Write(_storagePath.Layout.NodeStateFilePath, nodeState, encryption);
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
}
