using System;

namespace Flare.Events.Filters.Compilation;

/// <summary>
/// Provides scope-bound execution context in which the current time can be frozen for the current thread.
/// </summary>
internal class OperatorExecutionContext : IDisposable
{
    /// <summary>
    /// Defines a per-thread frozen UTC time in ticks.
    /// </summary>
    [ThreadStatic]
    private static decimal? _frozenNow;

    /// <summary>
    /// Gets the current UTC time in ticks.
    /// </summary>
    public static decimal Now
    {
        get
        {
            decimal? frozen = _frozenNow;
            if (!frozen.HasValue)
            {
                // Unfrozen, each read returns live time, so repeated reads can differ.
                return DateTime.UtcNow.Ticks;
            }

            return frozen.Value;
        }
    }

    /// <summary>
    /// Begins an operator application execution context.
    /// This has the Now property work off the provided UTC timestamp until disposed.
    /// Only one operator application execution context is allowed per thread.
    /// </summary>
    /// <param name="utcNow">The UTC time to freeze.</param>
    /// <returns>Instance to dispose when done.</returns>
    public static IDisposable BeginExecutionContext(DateTime utcNow)
    {
        // Nesting is refused because disposing an inner scope would clear the outer scope's frozen
        // time.
        if (_frozenNow.HasValue)
        {
            throw new InvalidOperationException("An operation execution context is already active on this thread.");
        }

        // Stored per thread, so other threads keep live time; dispose on this same thread.
        _frozenNow = utcNow.Ticks;
        return new OperatorExecutionContext();
    }

    /// <summary>
    /// Clears frozen-now on dispose.
    /// </summary>
    public void Dispose() => _frozenNow = null;
}
