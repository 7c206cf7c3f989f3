/*
 * How two signal expressions combine: by intersection or by union.
 */
namespace Seq.Server.Data.Signals.Expressions
{
    public enum SignalExpressionOperator
    {
        Intersect = 0,
        Union = 1,
    }
}
