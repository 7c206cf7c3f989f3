/*
 * Decides whether an incoming client timestamp is replaced by a server timestamp. Derived
 * timestamps are accepted unless an implementation overrides the default.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Seq.InputOutput.Ingestion;

interface ITimestampPolicy
{
    bool UseServerTimestamp(DateTimeOffset clientTimestamp, [NotNullWhen(true)] out DateTimeOffset? serverTimestamp);

    bool IsValidDerivedTimestamp(DateTime derivedTimestamp)
    {
        return true;
    }
}
