using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Time;
using Seq.InputOutput.Ingestion;

namespace Seq.Features.Inputs;

/// <summary>
/// Timestamp policy of an input set to use server timestamps: each event is stamped with the
/// time it arrives, whatever the client sent.
/// </summary>
class ServerTimestampPolicy(IClock clock) : ITimestampPolicy
{
    public bool UseServerTimestamp(DateTimeOffset clientTimestamp, [NotNullWhen(true)] out DateTimeOffset? serverTimestamp)
    {
        serverTimestamp = clock.UtcNow;
        return true;
    }
}
