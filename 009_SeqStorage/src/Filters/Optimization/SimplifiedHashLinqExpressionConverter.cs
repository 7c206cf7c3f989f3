/*
 * Converts the output of SupersetSimplifier into a LINQ expression tree over one uint parameter.
 * And, Or and Not map to their boolean counterparts, and each hash node becomes an equality test
 * against the parameter; FilterExpressionHashOptimizer then wraps the tree in a lambda and
 * compiles it.
 */
namespace Seq.Storage.Filters.Optimization
{
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using Seq.Storage.Filters.Analysis;
    using Seq.Storage.Filters.Expressions;

    // This class works over expressions which have been simplified to AND/OR/NOT and #hash expressions
    class SimplifiedHashLinqExpressionConverter : FilterExpressionTransformer<Expression>
    {
        /// <summary>
        /// Created once per converter and shared by every hash comparison, so all tests refer to
        /// the same lambda parameter.
        /// </summary>
        readonly ParameterExpression _hashParameter;

        public SimplifiedHashLinqExpressionConverter()
        {
            _hashParameter = Expression.Parameter(typeof(uint), "hash");
        }

        public ParameterExpression HashParameter { get { return _hashParameter; } }

        protected override Expression Transform(FilterCallExpression lx)
        {
            // Operands are converted before the operator is checked, so an unsupported child
            // throws even under a supported operator. For And and Or only the first two operands
            // are read, matching the binary calls the simplifier builds; operator names are
            // compared case-insensitively.
            var operands = lx.Operands.Select(Transform).ToArray();
            switch (lx.OperatorName.ToLowerInvariant())
            {
                case "and":
                    return Expression.AndAlso(operands[0], operands[1]);
                case "or":
                    return Expression.OrElse(operands[0], operands[1]);
                case "not":
                    return Expression.Not(operands[0]);
                default:
                    throw new NotSupportedException("Operator " + lx.OperatorName + " not supported");
            }
        }

        protected override Expression Transform(FilterConstantExpression cx)
        {
            // Constants, properties, subproperties, text, lambdas, parameters and wildcards do not
            // survive simplification: the marker is either dropped or returned before conversion.
            // Reaching any of them therefore throws.
            throw new NotSupportedException();
        }

        protected override Expression Transform(FilterHashExpression hx)
        {
            // Example: a hash node of 42 becomes hash == 42, which is true only for events of that
            // type.
            return Expression.Equal(_hashParameter, Expression.Constant(hx.Hash));
        }

        protected override Expression Transform(FilterPropertyExpression px)
        {
            throw new NotSupportedException();
        }

        protected override Expression Transform(FilterSubpropertyExpression spx)
        {
            throw new NotSupportedException();
        }

        protected override Expression Transform(FilterTextExpression tx)
        {
            throw new NotSupportedException();
        }

        protected override Expression Transform(FilterLambdaExpression lmx)
        {
            throw new NotSupportedException();
        }

        protected override Expression Transform(FilterParameterExpression prx)
        {
            throw new NotSupportedException();
        }

        protected override Expression Transform(FilterWildcardExpression wx)
        {
            throw new NotSupportedException();
        }
    }
}
