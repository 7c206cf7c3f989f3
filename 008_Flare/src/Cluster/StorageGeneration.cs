/*
 * Wraps the opaque generation string reported for a storage node; ToString returns it unchanged.
 */
namespace Flare.Cluster
{
    public class StorageGeneration
    {
        private readonly string _opaqueToken;

        public StorageGeneration(string opaqueToken)
        {
            _opaqueToken = opaqueToken;
        }

        public override string ToString() => _opaqueToken;
    }
}
