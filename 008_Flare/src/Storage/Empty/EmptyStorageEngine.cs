/*
 * A storage engine that keeps nothing. Each extent it creates is an EmptyStorageExtent over the
 * requested range, and the data file and instance name are ignored. Compaction always reports
 * success, and index updates always report false.
 */
using Flare.Events;
using Flare.Events.Indexes;
using Flare.Storage.Extents;
using System.Threading;

namespace Flare.Storage.Empty
{
    public class EmptyStorageEngine : IStorageEngine
    {
        public string Id => "Empty";

        public string ExtentDataFileName => "Empty";

        public StorageExtent CreateExtent(Flare.Storage.Extents.ExtentRange range, string dataFile, string instanceName = null) 
            => new EmptyStorageExtent(this, range);

        public bool TryCompact(StorageExtent extent, CancellationToken cancel, bool full = false) => true;

        public bool UpdateIndexes(StorageExtent extent, IndexPredicate[] indexPredicates, CancellationToken cancel) => false;
    }
}
