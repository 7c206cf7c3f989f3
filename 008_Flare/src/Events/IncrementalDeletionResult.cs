using System;

namespace Flare.Events
{
    /// <summary>
    /// How far an incremental deletion got: deletion resumes from ResumeStart.
    /// </summary>
    public readonly struct IncrementalDeletionResult
    {
        public IncrementalDeletionResult(DateTime? resumeStart, bool progressed)
        {
            ResumeStart = resumeStart;
            Progressed = progressed;
        }

        public DateTime? ResumeStart { get; }
        public bool Progressed { get; }
    }
}
