/*
 * Contract for a storage engine that names its extent data file and creates extents for a range.
 */
namespace Seq.Migration.Engines
{
    public interface IStorageEngine
    {
        string ExtentDataFileName { get; }

        StorageExtent CreateExtent(
            ExtentRange range,
            string dataFile);
    }
}
