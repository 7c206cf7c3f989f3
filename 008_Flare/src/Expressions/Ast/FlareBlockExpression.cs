/*
 * Holds an ordered array of let bindings and a body, and rejects null for either. Equivalence
 * needs the same binding count, the same names compared as exact strings, values equivalent node
 * by node in the same positions, and an equivalent body.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flare.Expressions.Ast
{
    /// <summary>
    /// <c>let</c> bindings, each a variable name and its value, in scope over <see cref="Body"/>.
    /// </summary>
    public class FlareBlockExpression : FlareExpression
    {
        public FlareBlockExpression(KeyValuePair<string, FlareExpression>[] bindings, FlareExpression body)
        {
            Bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
            Body = body ?? throw new ArgumentNullException(nameof(body));
        }

        public KeyValuePair<string, FlareExpression>[] Bindings { get; }
        public FlareExpression Body { get; }

        /// <summary>
        /// Order counts, because the compiler lets each binding see only the ones before it.
        /// </summary>
        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareBlockExpression bx &&
            bx.Bindings.Length == Bindings.Length &&
            bx.Bindings.Zip(Bindings).All(p => p.First.Key == p.Second.Key && p.First.Value.IsEquivalent(p.Second.Value)) &&
            bx.Body.IsEquivalent(Body);
    }
}
