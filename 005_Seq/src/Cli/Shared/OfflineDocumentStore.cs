using Seq.Cli.Features;
using Seq.Cluster;
using Seq.Config;
using Seq.Metastore;

namespace Seq.Cli.Shared
{
    static class OfflineDocumentStore
    {
        /// <summary>
        /// Reuses the node's own construction so the offline store opens the same way a running
        /// server does.
        /// </summary>
        public static DocumentStore CreateDefault(StorageLayout layout, SeqConfig config)
        {
            // Create a metadata document store. This code mimics `SeqNode` since most operations are
            // performed during initial host construction.
            return SeqNode.ConstructDocumentStore(layout, config);
        }
    }
}
