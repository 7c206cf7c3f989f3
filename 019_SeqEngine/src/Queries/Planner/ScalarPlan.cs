/*
 * Describes a query plan made of projected columns and an optional variable name, always handing
 * RowLimit.None and the remaining arguments to the QueryPlan base.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Seq.Engine.Queries.Planner;

class ScalarPlan : QueryPlan
{
    public ProjectedColumn[] Columns { get; }
    public string IntoVariableName { get; }

    public ScalarPlan(
        ProjectedColumn[] columns,
        Dictionary<int, ColumnMetadata> columnMetadata,
        [AllowNull] ExplainInstruction? explainInstruction = null,
        [AllowNull] string intoVariableName = null,
        [AllowNull] ExecutorInstructions executorInstructions = null)
        : base(RowLimit.None, columnMetadata, explainInstruction, executorInstructions)
    {
        // A null columns array throws here, while a null variable name is stored as is.
        Columns = columns ?? throw new ArgumentNullException(nameof(columns));
        IntoVariableName = intoVariableName;
    }
}
