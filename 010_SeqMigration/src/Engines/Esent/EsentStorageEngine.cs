using Seq.Storage.Events.Extents;

namespace Seq.Migration.Engines.Esent
{
    public class EsentStorageEngine : IStorageEngine
    {
        /// <summary>
        /// The ESENT database file that the older event store kept in each extent directory.
        /// </summary>
        public string ExtentDataFileName => ExtentStorage.ExtentFileName;

        public StorageExtent CreateExtent(ExtentRange range, string dataFile)
        {
            return new EsentStorageExtent(range, dataFile);
        }
    }
}
