/*
 * Collects items from an expression tree by asking a subclass for the items at one node and then
 * walking into that node's children. Search yields the node's own items before those of its
 * descendants, in pre-order. All of it is lazy LINQ, so nothing runs until the result is
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis
{
    public abstract class SeqExpressionSearch<TItem>
    {
        protected abstract IEnumerable<TItem> SearchOne(SeqExpression expression);

        protected IEnumerable<TItem> Search(SeqExpression expression)
        {
            return SearchOne(expression).Concat(SearchChildren(expression));
        }

        /// <summary>
        /// Leaf node kinds have no children, block bindings are searched before the body, and an
        /// unlisted node type throws only once enumeration reaches it.
        /// </summary>
        protected virtual IEnumerable<TItem> SearchChildren(SeqExpression parent)
        {
            return parent switch
                {
                    SeqArrayExpression array => array.Elements.SelectMany(Search),
                    SeqBlockExpression block => block.Bindings
                        .SelectMany(v => Search(v.Value))
                        .Concat(Search(block.Body)),
                    SeqCallExpression call => call.Operands
                        .SelectMany(Search),
                    SeqLambdaExpression lambda => Search(lambda.Body),
                    SeqObjectExpression objx => objx.Members
                        .SelectMany(m => Search(m.Value)),
                    SeqConstantExpression _ or
                    SeqParameterExpression _ or
                    SeqPropertyExpression _ or
                    SeqTextExpression _ or
                    SeqWildcardExpression _ or
                    SeqVariableExpression _ => [],
                    _ => throw new ArgumentOutOfRangeException(nameof(parent))
                };
        }
    }
}
