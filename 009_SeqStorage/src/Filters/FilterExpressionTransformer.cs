/*
 * Turns a filter expression tree into a TResult by sending each node, according to its Type tag,
 * to one of nine typed Transform overloads that a subclass supplies. The public
 * Transform(FilterExpression) is the only entry point, and a subclass handling a node with
 * children can pass each child back through it to recurse.
 */
using System;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters
{
    abstract class FilterExpressionTransformer<TResult>
    {
        protected abstract TResult Transform(FilterCallExpression lx);
        protected abstract TResult Transform(FilterConstantExpression cx);
        protected abstract TResult Transform(FilterHashExpression hx);
        protected abstract TResult Transform(FilterPropertyExpression px);
        protected abstract TResult Transform(FilterSubpropertyExpression spx);
        protected abstract TResult Transform(FilterTextExpression tx);
        protected abstract TResult Transform(FilterLambdaExpression lmx);
        protected abstract TResult Transform(FilterParameterExpression prx);
        protected abstract TResult Transform(FilterWildcardExpression wx);

        public TResult Transform(FilterExpression expression)
        {
            // Each case casts to the class matching the tag, so a node whose tag disagrees with
            // its runtime class fails with InvalidCastException instead of reaching another
            // overload.
            switch (expression.Type)
            {
                case FilterExpressionType.Call:
                    return Transform((FilterCallExpression)expression);
                case FilterExpressionType.Constant:
                    return Transform((FilterConstantExpression)expression);
                case FilterExpressionType.Hash:
                    return Transform((FilterHashExpression)expression);
                case FilterExpressionType.Subproperty:
                    return Transform((FilterSubpropertyExpression)expression);
                case FilterExpressionType.Property:
                    return Transform((FilterPropertyExpression)expression);
                case FilterExpressionType.Text:
                    return Transform((FilterTextExpression)expression);
                case FilterExpressionType.Lambda:
                    return Transform((FilterLambdaExpression)expression);
                case FilterExpressionType.Parameter:
                    return Transform((FilterParameterExpression)expression);
                case FilterExpressionType.Wildcard:
                    return Transform((FilterWildcardExpression)expression);
                default:
                    // Any tag outside the nine handled values ends here, as a SeqException that
                    // names the tag.
                    throw new SeqException(expression.Type + " is not a valid expression type");
            }
        }
    }
}
