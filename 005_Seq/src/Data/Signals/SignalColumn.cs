/*
 * One column of a signal, held as an expression that must not be null, empty or whitespace.
 */
namespace Seq.Data.Signals;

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
