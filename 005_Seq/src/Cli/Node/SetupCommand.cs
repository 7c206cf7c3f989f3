/*
 * Registers this node as a cluster member by writing a new node state file. The constructor
 * enables the instance and storage path features and registers options whose handlers store
 * normalized values in fields. Run checks the config file and loads the storage secret key. It
 * then validates that all four URIs and exactly one authentication key source were given, and
 * passes everything to ConfigureNode. The written state always has the follower role, which the
 * lead command can change later. Any exception is written out with exit code 1.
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

[Command("node", "setup", "Set up this node as a member of a Seq cluster; the node will be configured in the follower role")]
class SetupCommand : Command
{
    const string CommandName = "node";
    public const string SubCommandName = "setup";

    readonly StoragePathFeature _storagePath;

    /// <summary>
    /// Option handlers fill these fields, and a null field means the option was not given. Run
    /// rejects null for each URI and for the key, but allows it for the node name.
    /// </summary>
    string? _nodeName, _clusterListenUri, _internalApiUri, _peerClusterUri, _peerInternalApiUri, _authenticationKey;
    /// <summary>
    /// Set by the value-less flag option below; it selects reading the key from standard input
    /// instead of taking it from -k.
    /// </summary>
    bool _authenticationKeyStdin;

    public SetupCommand()
    {
        var instanceName = Enable<InstanceNameFeature>();
        _storagePath = Enable(new StoragePathFeature(instanceName));

        // node-name is the only setting that Run does not require; when it is absent it is stored
        // as null, and describe prints it as <empty>.
        Options.Add(
            "node-name=",
            "The informational name associated with the current node. If not specified, a default name will be used.",
            v => _nodeName = ArgumentString.Normalize(v),
            visibility:FeatureVisibility.Visible);
        
        Options.Add(
            "cluster-listen=",
            "The URI of the current node's cluster endpoint; when the current node is leader, it will listen for cluster traffic at this address",
            v => _clusterListenUri = ArgumentString.Normalize(v),
            visibility:FeatureVisibility.Visible);

        Options.Add(
            "internal-api=",
            "The cluster-internal URI of this node's web API endpoint; this information will be available to other nodes in the cluster",
            v => _internalApiUri = ArgumentString.Normalize(v),
            visibility:FeatureVisibility.Visible);
        
        Options.Add(
            "peer-cluster=",
            "The URI of the next peer node's cluster endpoint; when the current node is not leader, it will attempt to connect to the leader node at this address",
            v => _peerClusterUri = ArgumentString.Normalize(v),
            visibility:FeatureVisibility.Visible);

        Options.Add(
            "peer-internal-api=",
            "The cluster-internal URI of the next peer node's web API endpoint; when the node is not leader, it will proxy incoming API traffic to this address",
            v => _peerInternalApiUri = ArgumentString.Normalize(v),
            visibility:FeatureVisibility.Visible);

        // The 'k|' prefix provides the short form -k that the usage and error messages refer to.
        Options.Add(
            "k|authentication-key=",
            "The cluster authentication key; either this or `--authentication-key-stdin` must be specified",
            v => _authenticationKey = ArgumentString.Normalize(v),
            visibility:FeatureVisibility.Visible);

        Options.Add(
            "authentication-key-stdin",
            "Read the cluster authentication key from `STDIN`; either this or `-k` must be specified",
            _ => _authenticationKeyStdin = true,
            visibility:FeatureVisibility.Visible);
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

            // Configuration is loaded before the option checks, so a config problem is reported
            // through the catch block even when options are also missing.
            var configuration = RuntimeConfigurationLoader.Load(_storagePath.Layout);
            var encryption = new SecretKeyEncryption(configuration.Storage.SecretKeyBytes);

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

            // This is an exclusive-or test. It rejects the case where neither source is given and
            // the case where both are, for example the stdin flag together with -k. Either -k
            // alone or the flag alone passes.
            if (!_authenticationKeyStdin && _authenticationKey == null ||
                _authenticationKeyStdin && _authenticationKey != null)
            {
                cout.WriteLine("Exactly one of `-k` or `--authentication-key-stdin` must be specified.");
                return 1;
            }

            // After the check above exactly one source is set, so this yields either the -k value
            // or a string read from standard input; the null branch is not reached here.
            var authenticationKey =
                _authenticationKey ??
                (_authenticationKeyStdin ? ConsoleOperations.ReadSensitiveString() : null);

            // Argument order matters here: ConfigureNode takes the peer URIs before the local
            // ones, which differs from the order the options are declared in.
            ConfigureNode(
                _storagePath.Layout.NodeStateFilePath,
                encryption,
                _peerClusterUri, _peerInternalApiUri,
                _clusterListenUri, _internalApiUri,
                authenticationKey, _nodeName);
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
    /// Builds the state from scratch rather than reading any existing file, so nothing from an
    /// earlier setup or lead command is carried over. IsLeader is always written as false.
    /// </summary>
    static void ConfigureNode(
        string clusterStateFilePath, IPortableEncryption encryption,
        string peerClusterUri, string peerInternalApiUri,
        string clusterListenUri, string internalApiUri,
        string authenticationKey, string? nodeName)
    {
        if (clusterStateFilePath == null) throw new ArgumentNullException(nameof(clusterStateFilePath));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));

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
        
        ClusterNodeState.Write(clusterStateFilePath, state, encryption);
    }
}
