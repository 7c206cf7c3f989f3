/*
 * Reports whether a filter contains a call to Now with no operands anywhere inside it. It walks
 * call operands, array elements and subproperty receivers and stops at the first hit. Other
 * leaves, and lambdas, are not searched and count as false.
 */
using System.Linq;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.RangeConstraints
{
    internal class FilterExpressionNowCallSearch : FilterExpressionTransformer<bool>
    {
        public static bool ContainsNowCall(FilterExpression fx)
        {
            var check = new FilterExpressionNowCallSearch();
            return check.Transform(fx);
        }

        protected override bool Transform(FilterCallExpression lx)
        {
            // A Now call with operands does not count, but its operands are still searched below.
            if ( FilterLanguage.IsSameOperator(lx.OperatorName, "Now") && lx.Operands.Length == 0 )
            {
                return true;
            }

            // Any short-circuits, so later operands are skipped once one contains Now().
            return lx.Operands.Any(this.Transform);
        }

        protected override bool Transform(FilterConstantExpression cx)
        {
            return false;
        }

        protected override bool Transform(FilterHashExpression hx)
        {
            return false;
        }

        protected override bool Transform(FilterPropertyExpression px)
        {
            return false;
        }

        protected override bool Transform(FilterSubpropertyExpression spx)
        {
            // Only the receiver is searched, so a Now() reached through the receiver of a
            // subproperty access is found.
            return base.Transform(spx.Receiver);
        }

        protected override bool Transform(FilterTextExpression tx)
        {
            return false;
        }

        protected override bool Transform(FilterLambdaExpression lmx)
        {
            return false;
        }

        protected override bool Transform(FilterParameterExpression prx)
        {
            return false;
        }

        protected override bool Transform(FilterWildcardExpression wx)
        {
            return false;
        }

        protected override bool Transform(FilterArrayExpression ax)
        {
            return ax.Elements.Any(this.Transform);
        }
    }
}
