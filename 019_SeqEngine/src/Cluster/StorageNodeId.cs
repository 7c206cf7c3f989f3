namespace Seq.Engine.Cluster;

/// <summary>
/// An identifier for peers in a storage node cluster.
/// </summary>
public class StorageNodeId
{
    /// <summary>
    /// Equals is not overridden, so equality is by reference. Two IDs with the same text are not
    /// equal, and Unknown is one shared instance.
    /// </summary>
    readonly string _opaqueId;

    /// <summary>
    /// Create a new ID. This is an implementation detail and should not
    /// be displayed in a context visible to users.
    /// </summary>
    public StorageNodeId(string opaqueId)
    {
        // The ID is kept exactly as given, and ToString returns it.
        _opaqueId = opaqueId;
    }

    /// <inheritdoc />
    public override string ToString() => _opaqueId;

    /// <summary>
    /// An ID value suited to representing the initial state before cluster state
    /// has been determined.
    /// </summary>
    public static StorageNodeId Unknown { get; } = new("unknown");
}
