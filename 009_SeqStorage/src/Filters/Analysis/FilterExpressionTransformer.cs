/*
 * Defines a visitor over the nine filter expression kinds, where each subclass computes a TResult
 * per kind. The public Transform reads expression.Type and casts to the matching concrete class.
 * It then calls the protected overload, which subclasses use to recurse back through this
 * dispatcher. A call whose argument has the static type FilterExpression reaches the dispatcher. A
 * call with a concrete static type binds directly to its protected overload.
 */
using System;
using Seq.Storage.Filters.Expressions;
// ReSharper disable MemberCanBeProtected.Global

namespace Seq.Storage.Filters.Analysis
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

        /// <summary>
        /// A null expression fails on .Type. The casts assume that Type agrees with the runtime
        /// class, and a mismatch throws InvalidCastException.
        /// </summary>
        public TResult Transform(FilterExpression expression)
        {
            switch (expression.Type)
            {
                case FilterExpressionType.Call:
                    return Transform((FilterCallExpression) expression);
                case FilterExpressionType.Constant:
                    return Transform((FilterConstantExpression) expression);
                case FilterExpressionType.Hash:
                    return Transform((FilterHashExpression) expression);
                // Subproperty is listed before Property. The order of switch cases on distinct
                // enum values does not affect which case runs.
                case FilterExpressionType.Subproperty:
                    return Transform((FilterSubpropertyExpression) expression);
                case FilterExpressionType.Property:
                    return Transform((FilterPropertyExpression) expression);
                case FilterExpressionType.Text:
                    return Transform((FilterTextExpression) expression);
                case FilterExpressionType.Lambda:
                    return Transform((FilterLambdaExpression) expression);
                case FilterExpressionType.Parameter:
                    return Transform((FilterParameterExpression) expression);
                case FilterExpressionType.Wildcard:
                    return Transform((FilterWildcardExpression) expression);
                default:
                    // This is reached by any Type value outside the nine handled kinds, such as a
                    // new enum member that has no case here.
                    throw new SeqException(expression.Type + " is not a valid expression type");
            }                        
        }
    }
}
