/*
 * Combines signals in an expression by intersection or union.
 */
namespace Seq.Data.Signals.Expressions;

public enum SignalExpressionOperator
{
    Intersect,
    Union
}
