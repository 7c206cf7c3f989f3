/*
 * Creates LMDB-backed storage extents that share one configured maximum size; each extent stores
 * its data in "data.mdb" inside the extent's directory.
 */
using LightningDB;

namespace Seq.Migration.Engines.Lmdb
{
    public class LmdbStorageEngine : IStorageEngine
    {
        private readonly long _maximumExtentBytes;

        public string ExtentDataFileName => "data.mdb";

        public LmdbStorageEngine(long maximumExtentBytes)
        {
            // Passed unchanged to every extent, where it becomes the LMDB map size and so caps how
            // large each extent can grow.
            _maximumExtentBytes = maximumExtentBytes;
        }
        
        public StorageExtent CreateExtent(ExtentRange range, string dataFile)
        {
            return new LmdbStorageExtent(range, dataFile, _maximumExtentBytes);
        }
    }
}
