/*
 * Pairs an extent with the array of events assigned to it, the unit ExtentMap.Partition returns;
 * both are stored as given, without copying.
 */
namespace Seq.Storage.Events.Extents
{
    public class ExtentGrouping<TEvent>
    {
        readonly Extent _extent;
        readonly TEvent[] _events;
 
        public ExtentGrouping(Extent extent, TEvent[] events)
        {
            _extent = extent;
            _events = events;
        }

        public Extent Extent { get { return _extent; } }
        public TEvent[] Events {  get { return _events; } }
    }
}
