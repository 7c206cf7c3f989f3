/*
 * Plan carrying projected columns and a target variable name, always built with RowLimit.None so
 * no row cap applies.
 */
using System;

namespace Flare.Queries.Planner;

internal class ScalarPlan : QueryPlan
{
    public ProjectedColumn[] Columns { get; }
    public string IntoVariableName { get; }

    public ScalarPlan(ProjectedColumn[] columns, string intoVariableName) : base(RowLimit.None)
    {
        Columns = columns ?? throw new ArgumentNullException(nameof(columns));
        IntoVariableName = intoVariableName;
    }
}
