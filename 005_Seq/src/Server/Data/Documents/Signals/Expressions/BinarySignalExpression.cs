/*
 * Inner node of a signal expression tree, joining two subexpressions with an operator such as
 * Intersect or Union. Equality, reference checks, id listing and reference removal all recurse
 * into both sides. The converter attributes on the constructor parameters send nested children
 * through SignalExpressionJsonConverter, so deserialization rebuilds them as the right subtype.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Seq.Server.Data.Documents.Signals.Expressions
{
    public class BinarySignalExpression : SignalExpression
    {
        public BinarySignalExpression(
            SignalExpressionOperator @operator,
            [JsonConverter(typeof(SignalExpressionJsonConverter))] SignalExpression left,
            [JsonConverter(typeof(SignalExpressionJsonConverter))] SignalExpression right)
        {
            Operator = @operator;
            Left = left;
            Right = right;
        }

        public SignalExpressionOperator Operator { get; }
        public SignalExpression Left { get; }
        public SignalExpression Right { get; }

        /// <summary>
        /// Structural equality: the operators must match and each side must equal its counterpart.
        /// Operand order matters, so `a` Union `b` does not equal `b` Union `a`.
        /// </summary>
        public override bool Equals(SignalExpression other)
        {
            var binaryOther = other as BinarySignalExpression;
            return binaryOther != null &&
                   Operator == binaryOther.Operator &&
                   Left.Equals(binaryOther.Left) &&
                   Right.Equals(binaryOther.Right);
        }

        public override bool References(string signalId)
        {
            return Left.References(signalId) || Right.References(signalId);
        }
        
        [JsonIgnore]
        public override IEnumerable<string> ReferencedSignalIds
        {
            // Duplicates are kept, e.g. `a` Union `a` lists "a" twice.
            get { return Left.ReferencedSignalIds.Concat(Right.ReferencedSignalIds); }
        }

        /// <summary>
        /// If one side loses its last reference, the node collapses to the other side, e.g. (`a`
        /// Intersect `b`) without a gives `b`. If both sides vanish, the result is null. A new node
        /// is built even when nothing was removed.
        /// </summary>
        public override SignalExpression WithoutReference(string signalId)
        {
            var left = Left.WithoutReference(signalId);
            var right = Right.WithoutReference(signalId);
            if (left == null || right == null)
                return left ?? right;
            return new BinarySignalExpression(Operator, left, right);
        }

        public override string ToString()
        {
            // Concrete operands print bare and compound ones in parentheses, e.g. "`a` Intersect
            // (`b` Union `c`)".
            return $"{DelimitExpressionGroup(Left)} {Operator} {DelimitExpressionGroup(Right)}";
        }

        static string DelimitExpressionGroup(SignalExpression expr)
        {
            var concreteExpr = expr as ConcreteSignalExpression;
            return concreteExpr != null ? concreteExpr.ToString() : $"({expr})";
        }
    }
}
