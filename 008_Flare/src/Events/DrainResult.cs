/*
 * Immutable value pairing an optional resume start time with a flag that tells whether progress
 * was made.
 */
using System;

namespace Flare.Events
{
    public struct DrainResult
    {
        public DrainResult(DateTime? resumeStart, bool progressed)
        {
            ResumeStart = resumeStart;
            Progressed = progressed;
        }

        public DateTime? ResumeStart { get; }

        public bool Progressed { get; }
    }
}
