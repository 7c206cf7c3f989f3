/*
 * Freezes the current time per thread so every read of Now during one filter run sees the same
 * instant, and supplies two expression-tree rewriters: one swaps constant values for mapped
 * expressions, the other swaps parameters by position. BeginExecutionContext must be paired with
 * disposing the object it returns; until then Now stays frozen on that thread and a second Begin
 * call throws.
 */
using System;
using System.Linq.Expressions;

namespace Seq.Storage.Filters.Compilation
{
    class OperatorExecutionContext : IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own frozen value; null means no context is active, so
        /// Now reads the live clock.
        /// </summary>
        [ThreadStatic]
        static decimal? FrozenNow;

        public static decimal Now
        {
            // The result is in DateTime ticks, held as a decimal, whether frozen or live.
            get { return FrozenNow ?? DateTime.UtcNow.Ticks; }
        }

        public static IDisposable BeginExecutionContext(DateTime utcNow)
        {
            if (FrozenNow != null)
                throw new InvalidOperationException("An operation execution context is already active on this thread.");

            FrozenNow = utcNow.Ticks;
            return new OperatorExecutionContext();
        }

        public void Dispose()
        {
            // Clears the thread's value whichever instance is disposed, so disposing twice is
            // harmless.
            FrozenNow = null;
        }
    }

    class ExpressionConstantMapper : ExpressionVisitor
    {
        readonly System.Collections.Generic.IDictionary<object, Expression> _mapping;

        public ExpressionConstantMapper(System.Collections.Generic.IDictionary<object, Expression> mapping)
        {
            _mapping = mapping;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            Expression mapped;
            // Null constants are skipped before the lookup; matching uses the dictionary's own key
            // comparer, and unmatched constants are kept as they are.
            if (node.Value != null && _mapping.TryGetValue(node.Value, out mapped))
                return mapped;
            return base.VisitConstant(node);
        }
    }

    class ParameterReplacementVisitor : ExpressionVisitor
    {
        readonly ParameterExpression[] _from;
        readonly ParameterExpression[] _to;

        public ParameterReplacementVisitor(ParameterExpression[] from, ParameterExpression[] to)
        {
            if (from == null)
                throw new ArgumentNullException("from");
            if (to == null)
                throw new ArgumentNullException("to");
            if (from.Length != to.Length)
                throw new InvalidOperationException("Mismatched parameter lists");

            _from = from;
            _to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            for (var i = 0; i < _from.Length; ++i)
            {
                // Matches by reference identity, and the parameter at position i in the first
                // array becomes the one at position i in the second.
                if (ReferenceEquals(node, _from[i]))
                    return _to[i];
            }
            return node;
        }
    }
}
