using Flare.Events;
using Flare.Time;
using static Flare.Util.CodeLocation;

namespace Flare.Storage.Extents
{
    /// <summary>
    /// Encapsulates a group of events that should all be stored in the same extent.
    /// </summary>
    public class ExtentGrouping<TEvent>
    {
        private readonly StorageExtent _extent;
        private readonly TEvent[] _events;

        /// <summary>
        /// Stores the array reference, not a copy. Later changes to the array are visible through
        /// Events.
        /// </summary>
        public ExtentGrouping(StorageExtent extent, TEvent[] events)
        {
            _extent = extent;
            _events = events;
        }
        public StorageExtent StorageExtent => _extent;
        public TEvent[] Events => _events;
    }
}
