/*
 * Searches a filter expression tree depth-first for the first call whose operator name is listed
 * in SqlLanguage.AggregateOperators, and returns that call or null. Find creates a fresh finder
 * and starts at the root. Call operands are tried left to right, and subproperty accesses are
 * followed into their receivers. Every other node kind ends the search along its branch.
 */
using System.Linq;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Analysis
{
    class AggregateOperationFinder : FilterExpressionTransformer<FilterCallExpression>
    {
        public static FilterCallExpression Find(FilterExpression fx)
        {
            var aof = new AggregateOperationFinder();
            return aof.Transform(fx);
        }

        protected override FilterCallExpression Transform(FilterCallExpression lx)
        {
            // A matching call is returned at once, without looking at its operands, so an
            // aggregate nested inside it is never reported on its own.
            if (SqlLanguage.AggregateOperators.Contains(lx.OperatorName))
                return lx;
            foreach (var operand in lx.Operands)
            {
                var aggregate = Transform(operand);
                // The first operand that yields an aggregate wins, and later operands are not
                // visited.
                if (aggregate != null)
                    return aggregate;
            }
            return null;
        }

        protected override FilterCallExpression Transform(FilterConstantExpression cx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterHashExpression hx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterPropertyExpression px)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterSubpropertyExpression spx)
        {
            return Transform(spx.Receiver);
        }

        protected override FilterCallExpression Transform(FilterTextExpression tx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterLambdaExpression lmx)
        {
            // Lambda bodies are not searched, so an aggregate that appears only inside a lambda is
            // not found.
            return null;
        }

        protected override FilterCallExpression Transform(FilterParameterExpression prx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterWildcardExpression wx)
        {
            return null;
        }
    }
}
