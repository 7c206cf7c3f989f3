/*
 * Wraps an opaque node id string. The class has no equality override, so instances, including
 * Unknown, compare by reference.
 */
namespace Flare.Cluster
{
    public class StorageNodeId
    {
        public static StorageNodeId Unknown { get; } = new("unknown");

        private readonly string _opaqueId;

        public StorageNodeId(string opaqueId)
        {
            _opaqueId = opaqueId;
        }

        public override string ToString() => _opaqueId;
    }
}
