/*
 * Reports a storage reclaim pass: whether it made progress, and an optional time to resume from.
 */
namespace Seq.Engine.Events;

using System;

public readonly struct ReclaimStorageResult
{
    public DateTime? ResumeStart { get; }
    public bool Progressed { get; }

    public ReclaimStorageResult(DateTime? resumeStart, bool progressed)
    {
        ResumeStart = resumeStart;
        Progressed = progressed;
    }
}
