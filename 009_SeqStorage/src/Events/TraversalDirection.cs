/*
 * Names the two directions in which stored events can be traversed.
 */
namespace Seq.Storage.Events
{
    public enum TraversalDirection
    {
        Forward,
        Backward
    }
}
