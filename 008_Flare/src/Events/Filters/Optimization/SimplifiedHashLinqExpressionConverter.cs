/*
 * Converts an already simplified filter tree into a System.Linq.Expressions body over one uint
 * parameter, so it can be wrapped in a lambda and compiled. Only And, Or, Not and hash tests are
 * accepted, and every other node kind throws NotSupportedException, so SupersetSimplifier must
 * have removed them first. A hash node becomes an equality test against the parameter, so And(hash
 * A, Not(hash B)) becomes hash == A && !(hash == B).
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Optimization
{
    internal class SimplifiedHashLinqExpressionConverter : FilterExpressionTransformer<Expression>
    {
        /// <summary>
        /// Every hash test this instance builds uses this one parameter, so the caller must pass
        /// this same object to Expression.Lambda, or the compiled body would refer to an unbound
        /// parameter.
        /// </summary>
        public ParameterExpression HashParameter { get; }

        public SimplifiedHashLinqExpressionConverter()
        {
            this.HashParameter = Expression.Parameter(typeof(uint), "hash");
        }
        
        protected override Expression Transform(FilterCallExpression lx)
        {
            // Operands are converted before the operator is checked, so an unsupported operand
            // throws even under an unsupported operator; And and Or read only the first two
            // results.
            var operandsAsExpression = lx.Operands
                .Select(this.Transform)
                .ToArray();
            
            switch ( lx.OperatorName.ToLowerInvariant() )
            {
                case "and":
                    return Expression.AndAlso(operandsAsExpression[0], operandsAsExpression[1]);
                case "or":
                    return Expression.OrElse(operandsAsExpression[0], operandsAsExpression[1]);
                case "not":
                    return Expression.Not(operandsAsExpression[0]);
                default:
                    throw new NotSupportedException("Operator "+lx.OperatorName+" not supported");
            }
        }

        protected override Expression Transform(FilterConstantExpression cx)
        {
            throw new NotSupportedException();
        }

        protected override Expression Transform(FilterHashExpression hx)
        {
            return Expression.Equal(this.HashParameter, Expression.Constant(hx.Hash));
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

        protected override Expression Transform(FilterArrayExpression ax)
        {
            throw new NotSupportedException();
        }
    }
}
