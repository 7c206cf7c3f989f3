/*
 * Supplies IClock with the real current UTC time.
 */
using System;

namespace Seq.Storage.Util.Time
{
    public class SystemClock : IClock
    {
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
    }
}
