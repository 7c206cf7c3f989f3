/*
 * Supplies Flare-backed storage extents, naming each extent's data file "extent.flare" and opening
 * a FlareStorageExtent for a given range and path.
 */
using Flare.Native;

namespace Seq.Migration.Engines.Flare
{
    public class FlareStorageEngine : IStorageEngine
    {
        public string ExtentDataFileName => "extent.flare";
        
        public StorageExtent CreateExtent(ExtentRange range, string dataFile)
        {
            return new FlareStorageExtent(range, dataFile);
        }
    }
}
