/*
 * Holds one node's cluster settings and stores them as a JSON file passed through an
 * IPortableEncryption implementation. Write serializes the object as indented camel-case JSON,
 * hands the text to EncryptToPackedString and saves the result with FileExt.ReliableWrite. Read
 * reverses these steps: it reads the file text, calls Decrypt and deserializes with the same
 * settings. Both directions share one SerializerSettings instance, so names and enum handling
 * match on the way out and back in.
 */
using System;
using System.ComponentModel;
using System.IO;
using Seq.Features.Encryption;
using Seq.Util.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Seq.Cluster;
class ClusterNodeState
{
    [Description("Whether or not the current node will start in the leader role.")]
    public bool IsLeader { get; set; }

    [Description("The URI of the current node's cluster endpoint; when the current node is leader, it will listen for cluster traffic at this address. Must not be duplicated in the `api.listenUris` configuration setting.")]
    public string? ClusterListenUri { get; set; }

    [Description("The cluster-internal URI of this node's web API endpoint. This information will be available to other nodes in the cluster.")]
    public string? InternalApiUri { get; set; }

    [Description("The URI of the next peer node's cluster endpoint. When the current node is not leader, it will attempt to connect to the leader node at this address.")]
    public string? PeerClusterUri { get; set; }

    [Description("The cluster-internal URI of the next peer node's web API endpoint. When the node is not leader, it will proxy incoming API traffic to this address.")]
    public string? PeerInternalApiUri { get; set; }

    [Description("The cluster authentication key.")]
    public string? AuthenticationKey { get; set; }

    [Description("The informational name associated with the current node. If not specified, a default name will be used.")]
    public string? NodeName { get; set; }

    /// <summary>
    /// Camel-case naming makes the file keys look like isLeader and clusterListenUri rather than
    /// the C# property names, and enums, if added, are written as their names rather than numbers.
    /// </summary>
    static JsonSerializerSettings SerializerSettings { get; } = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
    };

    public static ClusterNodeState Read(string filename, IPortableEncryption encryption)
    {
        if (filename == null) throw new ArgumentNullException(nameof(filename));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));
        var potentiallyPossiblyEncryptedJson = File.ReadAllText(filename);
        // Decryption has to happen before deserializing, because the file holds whatever text
        // EncryptToPackedString produced, not the raw JSON.
        var rawJson = encryption.Decrypt(potentiallyPossiblyEncryptedJson);
        return JsonConvert.DeserializeObject<ClusterNodeState>(rawJson, SerializerSettings)!;
    }

    public static void Write(string filename, ClusterNodeState state, IPortableEncryption encryption)
    {
        if (filename == null) throw new ArgumentNullException(nameof(filename));
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (encryption == null) throw new ArgumentNullException(nameof(encryption));
        // The JSON is indented for readability, and it uses the same settings that Read
        // deserializes with.
        var rawJson = JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented, SerializerSettings);
        var potentiallyEncryptedJson = encryption.EncryptToPackedString(rawJson);
        // The packed string from the encryption step is what reaches the disk, so Read must
        // decrypt it with a compatible IPortableEncryption.
        FileExt.ReliableWrite(filename, potentiallyEncryptedJson);
    }
}
