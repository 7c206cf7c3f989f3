/*
 * Forward or backward order for a traversal.
 */
namespace Seq.Engine.Events;

public enum TraversalDirection
{
    Forward,
    Backward
}
