/*
 * Wraps one array of events as a single unit, exposed unchanged through Events.
 */
using Flare.Events;
using Flare.Util;

namespace Flare.Storage.Native
{
    internal class QueuedWrite
    {
        public QueuedWrite(StructuredEvent[] events)
        {
            Events = events;
        }

        public StructuredEvent[] Events { get; }
    }
}
