/*
 * Walks an expression tree in pre-order, concatenating the items a subclass's SearchOne yields for
 * each node. Search and SearchChildren call each other recursively, and SearchChildren decides
 * which child expressions each node kind has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    internal abstract class FlareExpressionSearch<TItem>
    {
        protected abstract IEnumerable<TItem> SearchOne(FlareExpression expression);

        /// <summary>
        /// A node's own items come before those of its descendants.
        /// </summary>
        protected IEnumerable<TItem> Search(FlareExpression expression) =>
            SearchOne(expression).Concat(SearchChildren(expression));

        private IEnumerable<TItem> SearchChildren(FlareExpression parent) =>
            parent switch
            {
                FlareArrayExpression array => array.Elements.SelectMany(Search),
                FlareBlockExpression block => block.Bindings.SelectMany(b => Search(b.Value)).Concat(Search(block.Body)),
                FlareCallExpression call => call.Operands.SelectMany(Search),
                FlareConstantExpression => Enumerable.Empty<TItem>(),
                FlareLambdaExpression lambda => Search(lambda.Body),
                FlareObjectExpression o => o.Members.SelectMany(m => Search(m.Value)),
                FlareParameterExpression => Enumerable.Empty<TItem>(),
                FlarePropertyExpression => Enumerable.Empty<TItem>(),
                FlareSubpropertyExpression sp => Search(sp.Receiver),
                FlareTextExpression => Enumerable.Empty<TItem>(),
                FlareWildcardExpression => Enumerable.Empty<TItem>(),
                FlareVariableExpression => Enumerable.Empty<TItem>(),
                _ => throw new ArgumentOutOfRangeException(nameof(parent))
            };
    }
}
