using System.Threading;
using Flare.Events.Indexes;
using Flare.Storage.Extents;

namespace Flare.Storage.Native
{
    using Engine = Flare.Native.Engine;

    /// <summary>
    /// A native storage engine, which is based on FlareDB library. Offers a functionally rich,
    /// log-structured storage based on immutable fragments.
    /// </summary>
    public class FlareStorageEngine : IStorageEngine
    {
        /// <summary>
        /// Gets the identifier of the Flare storage engine, which is <c>"FLARE"</c>.
        /// </summary>
        public static string Id => "FLARE";
        string IStorageEngine.Id => Id;

        /// <summary>
        /// Every extent stores its data under this fixed file name.
        /// </summary>
        public string ExtentDataFileName => "extent.flare";

        /// <summary>
        /// Initializes global Flare storage engine.
        /// </summary>
        /// <param name="logFilePath">Log file path. If the specified file does not
        /// exist then it will be created.</param>
        public static void InitFlare(string logFilePath)
            => Engine.Initialize(logFilePath);

        /// <summary>
        /// Creates a new storage extent instance.
        /// </summary>
        /// <param name="dataFile">Extent directory.</param>
        /// <param name="instanceName">Engine instance name, or <c>null</c> to use
        /// globally initialized default instance.</param>
        /// <returns>Storage extent.</returns>
        public StorageExtent CreateExtent(ExtentRange range, string dataFile, string instanceName = null)
            => new FlareStorageExtent(this, range, dataFile);

        /// <summary>
        /// These casts throw InvalidCastException for extents that were not created by this engine.
        /// </summary>
        public bool TryCompact(StorageExtent extent, CancellationToken cancel, bool full = false)
            => ((FlareStorageExtent) extent).TryCompact(full);

        public bool UpdateIndexes(StorageExtent extent, IndexPredicate[] indexPredicates, CancellationToken cancel)
            => ((FlareStorageExtent) extent).UpdateIndexes(indexPredicates, cancel);
    }
}
