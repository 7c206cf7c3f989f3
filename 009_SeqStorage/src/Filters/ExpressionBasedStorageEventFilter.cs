/*
 * Evaluates a compiled filter expression against events while keeping the parsed expression tree
 * for display. Raw events are wrapped in a StructuredEvent, with null as its second argument,
 * before the compiled delegate runs.
 */
using System;
using System.Dynamic;
using Destructurama.Attributed;
using Seq.Storage.Events;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Structured;

namespace Seq.Storage.Filters
{
    /// <summary>
    /// Logged as a scalar, so log output shows the ToString text.
    /// </summary>
    [LogAsScalar]
    class ExpressionBasedStorageEventFilter : IStorageEventFilter
    {
        readonly FilterExpression _root;
        readonly FilterExpressionCompiler.CompiledFilterExpression _compiled;

        public ExpressionBasedStorageEventFilter(FilterExpression root, FilterExpressionCompiler.CompiledFilterExpression compiled)
        {
            if (root == null) throw new ArgumentNullException("root");
            if (compiled == null) throw new ArgumentNullException("compiled");
            _root = root;
            _compiled = compiled;
        }

        public FilterExpression Root
        {
            get { return _root; }
        }

        public bool IsMatch(StorageEvent candidate)
        {
            dynamic re = _compiled(new StructuredEvent(candidate, null));
            // Only a result equal to boolean true matches; null, false or a non-boolean such as 1
            // all give false.
            return true.Equals(re);
        }

        public bool IsMatch(StructuredEvent candidate)
        {
            dynamic re = _compiled(candidate);
            return true.Equals(re);
        }

        public override string ToString()
        {
            return "Expression: " + Root;
        }
    }
}
