/*
 * Each call to Find uses a fresh transformer instance, so searches share no state. The transformer
 * base picks the overload matching each node's type. Call nodes are tested against the query
 * language's aggregate operator set before their operands are visited. Arrays, objects and blocks
 * recurse into their children, and every other node kind returns null.
 */
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Queries.Analysis
{
    /// <summary>
    /// Returns the first aggregate call found by depth-first, left-to-right search, or null when
    /// there is none. Arguments of an aggregate and lambda bodies are not searched.
    /// </summary>
    internal class AggregateOperationFinder : FlareExpressionTransformer<FlareCallExpression?>
    {
        public static FlareCallExpression? Find(FlareExpression fx) => new AggregateOperationFinder().Transform(fx);

        /// <summary>
        /// Membership is decided by operator name alone, so any call whose name is in the set
        /// counts, whatever its operands.
        /// </summary>
        public static bool IsAggregateOperatorCall(FlareCallExpression lx) => QueryLanguage.AggregateOperators.Contains(lx.OperatorName);

        protected override FlareCallExpression? Transform(FlareCallExpression lx)
        {
            // Returning here at once is why an aggregate's arguments are never examined: for
            // count(sum(x)) the count call is returned and sum is never reached.
            if (IsAggregateOperatorCall(lx))
                return lx;

            // Operands are searched in order and the first non-null hit ends the loop, so in f(a,
            // sum(b), count(c)) the sum call is returned.
            foreach (var operand in lx.Operands)
            {
                var aggregate = Transform(operand);
                if (aggregate != null)
                    return aggregate;
            }

            return null;
        }

        /// <summary>
        /// Constants, properties, text and the other leaves hold no calls, so each ends its branch
        /// with null.
        /// </summary>
        protected override FlareCallExpression? Transform(FlareConstantExpression cx) => null;
        protected override FlareCallExpression? Transform(FlarePropertyExpression px) => null;
        protected override FlareCallExpression? Transform(FlareTextExpression tx) => null;
        protected override FlareCallExpression? Transform(FlareLambdaExpression lmx) => null;
        protected override FlareCallExpression? Transform(FlareParameterExpression prx) => null;
        protected override FlareCallExpression? Transform(FlareVariableExpression variable) => null;
        protected override FlareCallExpression? Transform(FlareWildcardExpression wx) => null;

        /// <summary>
        /// Elements are searched in order, so for [1, max(x), min(y)] the max call is returned.
        /// </summary>
        protected override FlareCallExpression? Transform(FlareArrayExpression ax)
        {
            foreach (var element in ax.Elements)
            {
                var aggregate = Transform(element);
                if (aggregate != null)
                    return aggregate;
            }

            return null;
        }

        /// <summary>
        /// Only member values are searched, in member order; member names are never visited.
        /// </summary>
        protected override FlareCallExpression? Transform(FlareObjectExpression ox)
        {
            foreach (var member in ox.Members)
            {
                var aggregate = Transform(member.Value);
                if (aggregate != null)
                    return aggregate;
            }

            return null;
        }

        /// <summary>
        /// A block has a single body, which is searched like any other expression.
        /// </summary>
        protected override FlareCallExpression? Transform(FlareBlockExpression block) => Transform(block.Body);
    }
}
