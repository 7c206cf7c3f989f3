using System.Threading;
using Flare.Events.Indexes;
using Flare.Storage.Extents;

namespace Flare.Storage
{
    /// <summary>
    /// Describes a pluggable storage engine that coordinates the reading,
    /// writing, and formatting of event data at the physical layer
    /// </summary>
    public interface IStorageEngine
    {
        /// <summary>
        /// A unique name of this storage engine
        /// </summary>
        string Id { get; }

        /// <summary>
        /// The name of extent data files produced by this storage engine
        /// </summary>
        string ExtentDataFileName { get; }
        
        /// <summary>
        /// Create an extent for an immutable range
        /// </summary>
        StorageExtent CreateExtent(ExtentRange range, string dataFile, string? instanceName = null);

        /// <summary>
        /// Follows the Try pattern and returns a bool rather than throwing. full is off unless the
        /// caller asks for it, and cancel lets a long compaction stop early.
        /// </summary>
        bool TryCompact(StorageExtent extent, CancellationToken cancel, bool full = false);

        /// <summary>
        /// Update the predicate indexes of an extent
        /// </summary>
        /// <param name="extent">Extent to update</param>
        /// <param name="indexPredicates">Prepopulated predicate indexes to apply</param>
        /// <param name="cancel">Cancellation request</param>
        bool UpdateIndexes(StorageExtent extent, IndexPredicate[] indexPredicates, CancellationToken cancel);
    }
}
