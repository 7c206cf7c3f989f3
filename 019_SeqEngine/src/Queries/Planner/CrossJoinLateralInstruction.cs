/*
 * Wraps one lateral cross-join expression for a plan and rejects a null expression at
 * construction.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Planner;

internal class CrossJoinLateralInstruction
{
    public SeqExpression Value { get; }

    public CrossJoinLateralInstruction(SeqExpression value)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }
}
