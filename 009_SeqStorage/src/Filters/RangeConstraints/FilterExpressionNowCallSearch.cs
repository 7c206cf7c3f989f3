/*
 * Reports whether a filter expression calls Now() with no arguments. The search walks call
 * operands and sub-property receivers, and each other node kind answers false.
 */
using System.Linq;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.RangeConstraints
{
    class FilterExpressionNowCallSearch : FilterExpressionTransformer<bool>
    {
        public static bool ContainsNowCall(FilterExpression fx)
        {
            var search = new FilterExpressionNowCallSearch();
            return search.Transform(fx);
        }

        protected override bool Transform(FilterCallExpression lx)
        {
            // Any stops at the first operand that contains Now(), so the rest of the tree is not
            // searched.
            if (FilterLanguage.IsSameOperator(lx.OperatorName, "Now") && lx.Operands.Length == 0)
                return true;

            return lx.Operands.Any(Transform);
        }

        protected override bool Transform(FilterConstantExpression cx) => false;

        protected override bool Transform(FilterHashExpression hx) => false;

        protected override bool Transform(FilterPropertyExpression px) => false;

        /// <summary>
        /// The receiver is searched, so a sub-property read from a Now() result still counts.
        /// </summary>
        protected override bool Transform(FilterSubpropertyExpression spx) => Transform(spx.Receiver);

        protected override bool Transform(FilterTextExpression tx) => false;
        
        /// <summary>
        /// Lambda bodies are not inspected, so a Now() inside a lambda is not reported.
        /// </summary>
        protected override bool Transform(FilterLambdaExpression lmx) => false;

        protected override bool Transform(FilterParameterExpression prx) => false;

        protected override bool Transform(FilterWildcardExpression wx) => false;
    }
}
