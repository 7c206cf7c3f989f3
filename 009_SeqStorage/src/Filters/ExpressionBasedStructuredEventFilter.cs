/*
 * Wraps a filter expression and its compiled delegate as an IStructuredEventFilter: IsMatch runs
 * the delegate against each event, and ToString reports the expression tree kept in Root.
 */
using System;
using Destructurama.Attributed;
using Seq.Storage.Events;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Structured;

namespace Seq.Storage.Filters
{
    [LogAsScalar(false)]
    class ExpressionBasedStructuredEventFilter : IStructuredEventFilter
    {
        readonly CompiledFilterExpression _compiled;

        public ExpressionBasedStructuredEventFilter(FilterExpression root, CompiledFilterExpression compiled)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (compiled == null) throw new ArgumentNullException(nameof(compiled));
            Root = root;
            _compiled = compiled;
        }

        public FilterExpression Root { get; }

        public bool IsMatch(StructuredEvent candidate)
        {
            var result = _compiled(candidate);
            // Only a result equal to boolean true counts as a match; null, false or any other
            // value rejects the event.
            return true.Equals(result);
        }

        public override string ToString()
        {
            return "Expression: " + Root;
        }
    }
}
