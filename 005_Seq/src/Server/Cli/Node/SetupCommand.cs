/*
 * Creates this node's cluster state from command-line options and writes it to the node state file
 * in the follower role. The file is encrypted with the storage secret key read from the config.
 * Run checks that the config file exists and that all four URIs are given. It also requires
 * exactly one of `-k` or `--authentication-key-stdin`, and reads the key from the console when
 * asked. ConfigureNode then builds a fresh state and writes it, so any earlier state in that file
 * is replaced. Failures print a message and return 1.
 */
using System;
using System.IO;
using Seq.Cluster;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Cli.Shared;
using Seq.Server.Config;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Cli.Node
{
    [Command(CommandName, SubCommandName, "Set up this node as a member of a Seq cluster; the node will be configured in the " +
                                          "follower role")]
    class SetupCommand : Command
    {
        const string CommandName = "node";
        public const string SubCommandName = "setup";

        readonly StoragePathFeature _storagePath;
        /// <summary>
        /// Each field stays null unless its option sets it; the node name is the only one that may
        /// stay null through validation.
        /// </summary>
        string _nodeName, _clusterListenUri, _internalApiUri, _peerClusterUri, _peerInternalApiUri, _authenticationKey;
        bool _authenticationKeyStdin;

        public SetupCommand()
        {
            var instanceNameFeature = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceNameFeature));
            Options.Add("node-name=",
                "The informational name associated with the current node. If not specified, a default name will be used.",
                v => _nodeName = ArgumentString.Normalize(v));
            Options.Add("cluster-listen=",
                "The URI of the current node's cluster endpoint; when the current node is leader, it will listen for " +
                "cluster traffic at this address",
                v => _clusterListenUri = ArgumentString.Normalize(v));
            Options.Add("internal-api=",
                "The cluster-internal URI of this node's web API endpoint; this information will be available to other " +
                "nodes in the cluster",
                v => _internalApiUri = ArgumentString.Normalize(v));
            Options.Add("peer-cluster=",
                "The URI of the next peer node's cluster endpoint; when the current node is not leader, it will attempt " +
                "to connect to the leader node at this address",
                v => _peerClusterUri = ArgumentString.Normalize(v));
            Options.Add("peer-internal-api=",
                "The cluster-internal URI of the next peer node's web API endpoint; when the node is not leader, it " +
                "will proxy incoming API traffic to this address",
                v => _peerInternalApiUri = ArgumentString.Normalize(v));
            Options.Add("k|authentication-key=",
                "The cluster authentication key; either this or `--authentication-key-stdin` must be specified",
                v => _authenticationKey = ArgumentString.Normalize(v));
            Options.Add("authentication-key-stdin",
                "Read the cluster authentication key from `STDIN`; either this or `-k` must be specified",
                _ => _authenticationKeyStdin = true);
        }

        protected override int Run(TextWriter cout)
        {
            if (cout == null) throw new ArgumentNullException(nameof(cout));

            try
            {
                if (!File.Exists(_storagePath.Layout.ConfigFilePath))
                {
                    cout.WriteLine("The `Seq.json` config file has not yet been created. Run the server, " +
                                   "or use `seq config create` to set this up before working with the `node` command.");
                    return 1;
                }

                // The config is read and the encryption built before the options are checked, so a
                // config that cannot be read fails here even when options are also missing.
                var config = SeqConfig.Read(_storagePath.Layout.ConfigFilePath);
                var encryption = new SecretKeyEncryption(config.Storage.SecretKeyBytes);

                // The URI checks run in this order, so only the first missing one is reported.
                if (_peerClusterUri == null)
                {
                    cout.WriteLine("The URI of the next peer node's cluster endpoint must be specified.");
                    return 1;
                }

                if (_clusterListenUri == null)
                {
                    cout.WriteLine("The URI of the current node's cluster endpoint must be specified.");
                    return 1;
                }

                if (_peerInternalApiUri == null)
                {
                    cout.WriteLine("The URI of the other node's cluster endpoint must be specified.");
                    return 1;
                }

                if (_internalApiUri == null)
                {
                    cout.WriteLine("The URI of the current node's API endpoint must be specified.");
                    return 1;
                }

                // && binds tighter than ||, so this rejects both "neither given" and "both given";
                // only exactly one key source passes.
                if (!_authenticationKeyStdin && _authenticationKey == null ||
                    _authenticationKeyStdin && _authenticationKey != null)
                {
                    cout.WriteLine("Exactly one of `-k` or `--authentication-key-stdin` must be specified.");
                    return 1;
                }

                // When `-k` was used its value is taken; otherwise the check above guarantees the
                // stdin flag is set, so the key is read from the console.
                var authenticationKey = _authenticationKey ?? (_authenticationKeyStdin ? ConsoleOperations.ReadSensitiveString() : null);
                ConfigureNode(
                    _storagePath.Layout.NodeStateFilePath,
                    encryption,
                    _peerClusterUri,
                    _peerInternalApiUri,
                    _clusterListenUri,
                    _internalApiUri,
                    authenticationKey,
                    _nodeName);
                return 0;
            }
            catch (Exception ex)
            {
                cout.WriteLine("Could not configure cluster settings");
                cout.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// The parameters put the peer URIs before the local ones, and the call passes them by
        /// position, so the argument order must match.
        /// </summary>
        static void ConfigureNode(
            string clusterStateFilePath,
            IPortableEncryption encryption,
            string peerClusterUri,
            string peerInternalApiUri,
            string clusterListenUri,
            string internalApiUri,
            string authenticationKey,
            string nodeName)
        {
            if (clusterStateFilePath == null) throw new ArgumentNullException(nameof(clusterStateFilePath));
            if (encryption == null) throw new ArgumentNullException(nameof(encryption));

            // A new state always starts as follower; LeadCommand promotes it later. Fields from
            // any previous state are not carried over.
            var state = new ClusterNodeState
            {
                PeerInternalApiUri = peerInternalApiUri,
                PeerClusterUri = peerClusterUri,
                ClusterListenUri = clusterListenUri,
                InternalApiUri = internalApiUri,
                AuthenticationKey = authenticationKey,
                NodeName = nodeName,
                IsLeader = false
            };
            // The state, including the authentication key, is written through the encryption built
            // from the storage secret key.
            ClusterNodeState.Write(clusterStateFilePath, state, encryption);
        }
    }
}
