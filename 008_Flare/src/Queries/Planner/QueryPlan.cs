/*
 * Base type for query plans, requiring each plan to carry a non-null row limit.
 */
namespace Flare.Queries.Planner
{
    internal abstract class QueryPlan
    {
        public RowLimit RowLimit { get; }

        protected QueryPlan(RowLimit rowLimit)
        {
            RowLimit = rowLimit ?? throw new System.ArgumentNullException(nameof(rowLimit));
        }
    }
}
