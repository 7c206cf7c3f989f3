/*
 * Prints this node's cluster role and settings from its node state file. Run requires the config
 * file to exist and builds the encryption from the storage secret key in it. DescribeNode then
 * reads the state with that encryption. A missing node state file is reported as Standalone rather
 * than as an error. Exit code is 0 on success and 1 otherwise, with exceptions written to the
 * output.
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
    [Command(CommandName, SubCommandName, "Describe the cluster role of this node")]
    class DescribeCommand : Command
    {
        const string
            CommandName = "node",
            SubCommandName = "describe";

        readonly StoragePathFeature _storagePath;

        public DescribeCommand()
        {
            var instanceNameFeature = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceNameFeature));
        }

        protected override int Run(TextWriter cout)
        {
            // This check sits outside the try, so a null writer throws to the caller instead of
            // reaching a catch that writes to it.
            if (cout == null) throw new ArgumentNullException(nameof(cout));

            try
            {
                if (!File.Exists(_storagePath.Layout.ConfigFilePath))
                {
                    cout.WriteLine("The `Seq.json` config file has not yet been created. Run the server, " +
                                   "or use `seq config create` to set this up before working with the `node` command.");
                    return 1;
                }

                var config = SeqConfig.Read(_storagePath.Layout.ConfigFilePath);
                // The secret key from the config is what decrypts the node state file.
                var encryption = new SecretKeyEncryption(config.Storage.SecretKeyBytes);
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

            // Having no state file is how standalone is represented; ResetCommand returns a node
            // to standalone by deleting it.
            if (!File.Exists(clusterStateFilePath))
            {
                cout.WriteLine("Role: Standalone");
                return;
            }

            var state = ClusterNodeState.Read(clusterStateFilePath, encryption);
            cout.WriteLine("Role: " + (state.IsLeader ? "Leader" : "Follower"));
            // A null name shows "<empty>"; a null URI below prints as nothing after its label,
            // because concatenating null gives an empty string.
            cout.WriteLine("Name: " + (state.NodeName ?? "<empty>"));
            cout.WriteLine("Cluster Listen URI: " + state.ClusterListenUri);
            cout.WriteLine("Internal API URI: " + state.InternalApiUri);
            cout.WriteLine("Peer Cluster URI: " + state.PeerClusterUri);
            cout.WriteLine("Peer Internal API URI: " + state.PeerInternalApiUri);
            // The key itself is never printed, only whether one is set.
            cout.WriteLine("AuthenticationKey: " + (state.AuthenticationKey == null ? "<empty>" : "***"));
        }
    }
}
