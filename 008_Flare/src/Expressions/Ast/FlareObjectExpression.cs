/*
 * Object literal node made of ordered key and value expressions, where keys are expressions too.
 * Equivalence requires equal counts and equivalent pairs in the same positions, so reordered
 * members differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flare.Expressions.Ast
{
    public class FlareObjectExpression : FlareExpression
    {
        public FlareObjectExpression(KeyValuePair<FlareExpression, FlareExpression>[] members) =>
            Members = members ?? throw new ArgumentNullException(nameof(members));

        public KeyValuePair<FlareExpression, FlareExpression>[] Members { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareObjectExpression ox &&
            ox.Members.Length == Members.Length &&
            ox.Members.Zip(Members).All(p => p.First.Key.IsEquivalent(p.Second.Key) && p.First.Value.IsEquivalent(p.Second.Value));
    }
}
