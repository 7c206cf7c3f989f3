/*
 * Immutable column definition whose constructor rejects a null, empty or whitespace-only
 * expression with ArgumentException.
 */
using System;

namespace Seq.Server.Data.Signals;

public class SignalColumn
{
    public SignalColumn(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            throw new ArgumentException("A signal column expression is required.");

        Expression = expression;
    }

    public string Expression { get; }
}
