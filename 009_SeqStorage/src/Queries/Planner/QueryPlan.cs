/*
 * Base for all query plans, holding the row limit each plan carries, which may not be null.
 */
using System;

namespace Seq.Storage.Queries.Planner
{
    abstract class QueryPlan
    {
        public RowLimit RowLimit { get; }

        protected QueryPlan(RowLimit rowLimit)
        {
            if (rowLimit == null) throw new ArgumentNullException("rowLimit");
            RowLimit = rowLimit;
        }
    }

}
