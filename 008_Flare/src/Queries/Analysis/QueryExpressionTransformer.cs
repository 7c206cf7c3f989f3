using Flare.Expressions.Ast;
using Flare.Expressions.Analysis;
using Flare.Queries.Ast;

namespace Flare.Queries.Analysis
{
    /// <summary>
    /// A query transformer that embeds an expression transformer to transform query expressions.
    /// </summary>
    internal class QueryExpressionTransformer: QueryTransformer
    {
        private readonly FlareExpressionTransformer<FlareExpression> _expressionTransformer;

        /// <summary>
        /// The supplied transformer is not null-checked, so a null here fails only when the first
        /// expression is transformed.
        /// </summary>
        public QueryExpressionTransformer(FlareExpressionTransformer<FlareExpression> expressionTransformer)
        {
            _expressionTransformer = expressionTransformer;
        }

        protected override FlareExpression Transform(FlareExpression expression) =>
            _expressionTransformer.Transform(expression);
    }
}
