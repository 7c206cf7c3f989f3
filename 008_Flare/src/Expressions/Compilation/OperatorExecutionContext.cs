/*
 * Lets each thread pin the time that Now reports: BeginExecutionContext stores it, and disposing
 * the returned object makes Now read the live UTC clock again.
 */
using System;

namespace Flare.Expressions.Compilation;

internal class OperatorExecutionContext : IDisposable
{
    [ThreadStatic] private static DateTime? _frozenNow;

    public static DateTime Now => _frozenNow ?? DateTime.UtcNow;

    public static IDisposable BeginExecutionContext(DateTime utcNow)
    {
        // Contexts cannot nest, so a second begin on the same thread throws.
        if (_frozenNow is not null)
            throw new InvalidOperationException("An operation execution context is already active on this thread.");

        _frozenNow = utcNow;
        return new OperatorExecutionContext();
    }

    public void Dispose() => _frozenNow = null;
}
