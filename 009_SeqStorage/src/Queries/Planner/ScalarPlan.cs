/*
 * A plan made only of projected columns, with no filter or grouping; it always uses RowLimit.None
 * and rejects a null array.
 */
using System;

namespace Seq.Storage.Queries.Planner
{
    class ScalarPlan : QueryPlan
    {
        public ProjectedColumn[] Columns { get; }

        public ScalarPlan(ProjectedColumn[] columns)
            : base (RowLimit.None)
        {
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            Columns = columns;
        }
    }

}
