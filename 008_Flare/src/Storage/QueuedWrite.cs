/*
 * Holds the events of one queued write; the constructor stores the array as given.
 */
using Flare.Events;

namespace Flare.Storage
{
    internal class QueuedWrite
    {
        public StructuredEvent[] Events { get; }

        public QueuedWrite(StructuredEvent[] events)
        {
            Events = events;
        }
    }
}
