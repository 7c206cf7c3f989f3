/*
 * Sets the direction in which a range or projection is scanned.
 */
namespace Flare.Events
{
    public enum TraversalDirection
    {
        Forward,
        Backward
    }
}
