/*
 * Timestamp policy that always returns false with a null server timestamp, so callers keep the
 * client timestamp.
 */
namespace Seq.InputOutput.Ingestion;

using System;
using System.Diagnostics.CodeAnalysis;

class AlwaysUseClientTimestamps: ITimestampPolicy
{
    public bool UseServerTimestamp(DateTimeOffset clientTimestamp, [NotNullWhen(true)] out DateTimeOffset? serverTimestamp)
    {
        serverTimestamp = null;
        return false;
    }
}
