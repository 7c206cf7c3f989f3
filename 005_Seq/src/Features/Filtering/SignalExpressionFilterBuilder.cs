/*
 * Turns a signal expression, made of signal and alert ids joined by intersect and union, into an
 * IndexedFilter. BuildFilter first flattens top-level runs of one operator and rebuilds them as a
 * balanced tree, then Visit walks that tree. Each leaf loads its signal or alert, parses its
 * filter text and, when the entity requires an index, adds a concrete index key. Each binary node
 * joins its children's filters with And or Or, and combines their index expressions under the
 * rules in VisitBinary. A readable description is assembled alongside only when requested.
 */
using System.Buffers;
using System.Net;
using Seq.Data.Alerting;
using Seq.Data.Signals;
using Seq.Data.Signals.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes.Expressions;
using Seq.Metastore.Documents;
using Seq.Web;

namespace Seq.Features.Filtering;

class SignalExpressionFilterBuilder
{
    readonly IndexedEntityLoader _loader;
    private readonly bool _includeDescription;

    /// <summary>
    /// Maps each signal operator to the function name placed in the SeqCallExpression.
    /// </summary>
    private static readonly Dictionary<SignalExpressionOperator, string> _operators = new()
    {
        {SignalExpressionOperator.Intersect, "And"},
        {SignalExpressionOperator.Union, "Or"}
    };

    public SignalExpressionFilterBuilder(IndexedEntityLoader loader, bool includeDescription = false) =>
        (_loader, _includeDescription) = (loader, includeDescription);

    public IndexedFilter BuildFilter(SignalExpression expression) =>
        Visit(BalanceSignalExpression(expression));

    IndexedFilter Visit(SignalExpression expression)
    {
        return expression switch
        {
            BinarySignalExpression binaryExpression => VisitBinary(binaryExpression),
            ConcreteSignalExpression concreteExpression => VisitConcrete(concreteExpression),
            _ => throw new ArgumentException($"Unexpected signal expression type `{expression.GetType()}`.", nameof(expression))
        };
    }

    IndexedFilter VisitConcrete(ConcreteSignalExpression signalExpression)
    {
        var filterBuilder = new CombinedFilterBuilder();

        // The document type encoded in the id decides whether it names a signal or an alert; any
        // other id throws BadRequestException.
        if (MetastoreDocument.Is<Signal>(signalExpression.SignalId))
        {
            var signal = _loader.LoadSignal(signalExpression.SignalId);
            // Build returns null when the signal has no non-blank filters, and VisitBinary then
            // treats that side as true.
            return new IndexedFilter(filterBuilder.Intersect(signal).Build(),
                signal.RequiresIndex ? new ConcreteIndexExpression(new Flare.Key(signal.IndexId!.Value)) : null,
                _includeDescription ? signal.Title : null);
        }

        if (MetastoreDocument.Is<Alert>(signalExpression.SignalId))
        {
            var alert = _loader.LoadAlert(signalExpression.SignalId);
            return new IndexedFilter(filterBuilder.Intersect(alert.Where).Build(),
                alert.RequiresIndex ? new ConcreteIndexExpression(new Flare.Key(alert.IndexId)) : null,
                _includeDescription ? alert.Title : null);
        }

        throw new BadRequestException("Unexpected entity id type in signal expression.", HttpStatusCode.BadRequest);
    }

    IndexedFilter VisitBinary(BinarySignalExpression signalExpression)
    {
        var left = Visit(signalExpression.Left);
        var right = Visit(signalExpression.Right);

        // A missing filter becomes constant true, so And(true, x) reduces to x, while an
        // unfiltered operand in a union makes the whole Or true.
        var leftFilter = left.Filter ?? new SeqConstantExpression(true, null);
        var rightFilter = right.Filter ?? new SeqConstantExpression(true, null);

        var expression = new SeqCallExpression(false, _operators[signalExpression.Operator], leftFilter, rightFilter);

        IndexExpression? indexExpression = null;

        // When both sides are indexed, they form a binary index with the same operator. Under
        // intersect, one indexed side alone is kept, because every match lies within it. Under
        // union with only one indexed side, no index is used, because matches of the other side
        // can fall outside it.
        if (left.IndexExpression is not null && right.IndexExpression is not null)
            indexExpression = new BinaryIndexExpression(signalExpression.Operator == SignalExpressionOperator.Intersect ? IndexExpressionOperator.Intersect : IndexExpressionOperator.Union, left.IndexExpression, right.IndexExpression);
        else if (left.IndexExpression is { } l and not null && signalExpression.Operator == SignalExpressionOperator.Intersect)
            indexExpression = l;
        else if (right.IndexExpression is { } r and not null && signalExpression.Operator == SignalExpressionOperator.Intersect)
            indexExpression = r;

        string? description = null;

        // description starts as null; += on a null string treats it as empty.
        if (_includeDescription)
        {
            description += ParenthesizeOperand(signalExpression.Operator, signalExpression.Left, left.Description!);
            description += signalExpression.Operator switch
            {
                SignalExpressionOperator.Intersect => " in ",
                SignalExpressionOperator.Union => " | ",
                _ => throw new ArgumentException($"Unexpected operand {signalExpression.Operator}.")
            };
            description += ParenthesizeOperand(signalExpression.Operator, signalExpression.Right, right.Description!);
        }

        return new IndexedFilter(expression, indexExpression, description);
    }

    /// <summary>
    /// Single signals, and operands sharing the parent's operator, stay bare; e.g. A in (B | C)
    /// wraps the union, but A in B in C adds no parentheses.
    /// </summary>
    static string? ParenthesizeOperand(SignalExpressionOperator op, SignalExpression operand, string description)
    {
        if (operand is ConcreteSignalExpression || operand is BinarySignalExpression { Operator: var expOp } && op == expOp)
            return description;

        return "(" + description + ")";
    }

    /// <summary>
    /// Example: ((A in B) in C) in D is popped into [A, B, C, D] and rebuilt as (A in B) in (C in
    /// D). A child with the other operator counts as one element, and its own operands are left as
    /// they are.
    /// </summary>
    static SignalExpression BalanceSignalExpression(SignalExpression expression)
    {
        if (expression is not BinarySignalExpression b)
            return expression;

        var @operator = b.Operator;
        var stack = new Stack<SignalExpression>();
        stack.Push(b.Right);
        // Right is pushed before Left so operands come off the stack left to right, keeping the
        // description text in source order.
        stack.Push(b.Left);

        var writer = new ArrayBufferWriter<SignalExpression>();
        while (stack.Count > 0)
        {
            switch (stack.Pop())
            {
                case BinarySignalExpression child when child.Operator == b.Operator:
                    stack.Push(child.Right);
                    stack.Push(child.Left);
                    break;

                case var other:
                    writer.Write([other]);
                    break;
            }
        }

        return Combine(writer.WrittenSpan, @operator);
    }

    /// <summary>
    /// Splits the list in half like CombinedFilterBuilder.Combine; a one-element slice is returned
    /// unchanged.
    /// </summary>
    static SignalExpression Combine(ReadOnlySpan<SignalExpression> slice, SignalExpressionOperator @operator)
    {
        if (slice.Length == 1)
            return slice[0];

        var midpoint = slice.Length / 2;
        return new BinarySignalExpression(@operator, Combine(slice[..midpoint], @operator), Combine(slice[midpoint..], @operator));
    }
}
