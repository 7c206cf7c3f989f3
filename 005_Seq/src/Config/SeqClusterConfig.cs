/*
 * Holds cluster-node settings and resolves their effective values, filling blanks from the machine
 * name, the API configuration or a built-in default. When a default comes from the first API
 * listen URI, the SeqApiConfig passed in must have at least one.
 */
using System;
using System.ComponentModel;

namespace Seq.Config
{
    public class SeqClusterConfig
    {
        [Description("If `true`, Seq will start as a cluster node. Otherwise, the instance is a standalone node.")]
        public bool IsEnabled { get; set; } = false;

        [Description(
            "A descriptive name for the current node. If blank, a default based on the current machine name or hostname will be used."
        )]
        public string? NodeName { get; set; }

        [Description(
            "The address at which this node will listen for cluster traffic. " +
            "The URI should be a `ws://` or `wss://` URI complete with port. " +
            "Must not be duplicated in the `api.listenUris` configuration setting. " +
            "If blank, an address based on the node's first value in `api.listenUris` with the port number incremented by 1000.")]
        public string? ClusterListenUri { get; set; }

        [Description(
            "The address at which other cluster nodes can reach this node's HTTP or HTTPS API. " +
            "If blank, the node's canonical URI will be used.")]
        public string? InternalApiUri { get; set; }

        internal string GetEffectiveNodeName()
            => !string.IsNullOrEmpty(NodeName) ? NodeName! : Environment.MachineName;

        internal string GetEffectiveClusterListenUri(SeqApiConfig apiConfig)
        {
            // Any non-null value, including an empty string, is returned as it stands.
            if (ClusterListenUri != null)
                return ClusterListenUri;

            // Indexing throws if ListenUris is empty; only the first entry is used.
            var uri = new UriBuilder(apiConfig.ListenUris[0]);
            // Example: an https listen URI on port 443 becomes a wss URI on port 1443, and an http
            // one on port 5341 becomes ws on port 6341.
            uri.Port += 1000;
            uri.Scheme = uri.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase) ? "wss" : "ws";

            // Removes the trailing slash that Uri.ToString adds for an empty path.
            return uri.Uri.ToString().TrimEnd('/');
        }

        internal string GetEffectiveInternalApiUri(SeqApiConfig apiConfig)
            => InternalApiUri ?? apiConfig.ListenUris[0];

        [Description("The cluster leader lease duration, in seconds. Do not set this value except under advice from Galvavo support.")]
        public uint? LeaderLeaseDurationSeconds { get; set; }

        static readonly TimeSpan DefaultLeaderLeaseDuration = TimeSpan.FromMinutes(1);

        internal TimeSpan GetEffectiveLeaderLeaseDuration()
            => LeaderLeaseDurationSeconds != null ? TimeSpan.FromSeconds(LeaderLeaseDurationSeconds.Value) : DefaultLeaderLeaseDuration;

        [Description("The time to wait before attempting to run work on the leader, giving follower nodes a chance to get it first.")]
        public ulong? LeaderWorkerIdleSleepMilliseconds { get; set; }
    }
}
