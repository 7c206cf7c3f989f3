using System;
using Flare.Storage;
using Flare.Time;

namespace Flare.Events;

internal static class BoundedTraversal
{
    /// <summary>
    /// The bounds a traversal can reach: a resume key narrows the side it starts from to the
    /// key's timestamp. Going forward, the start moves up to the key's tick; going backward, the
    /// end moves down to just after it.
    /// </summary>
    public static DateTimeRangeBounds GetOuterBounds(DateTimeRangeBounds bounds, TraversalDirection direction, Guid? startFromKey, Guid? startAfterKey)
    {
        var key = startAfterKey ?? startFromKey;
        if (key == null)
            return bounds;

        var timestamp = StorageEvent.UnpackUtcTimestamp(key.Value);
        if (direction == TraversalDirection.Forward)
            return bounds.Start == null || timestamp > bounds.Start.Value ? bounds.WithStart(timestamp) : bounds;

        var end = timestamp.AddTicks(1);
        return bounds.End == null || end < bounds.End.Value ? bounds.WithEnd(end) : bounds;
    }
}
