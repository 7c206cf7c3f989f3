/*
 * Carries one projected column: its expression tree, its compiled value and an optional label,
 * with a numbered fallback header.
 */
using Flare.Expressions.Ast;
using Flare.Expressions.Compilation;
using System;

namespace Flare.Queries.Planner;

/// <summary>
/// Describes a projected column.
/// </summary>
internal class ProjectedColumn
{
    /// <summary>
    /// Only the label may be null; a null expression or compiled value throws
    /// ArgumentNullException.
    /// </summary>
    public ProjectedColumn(FlareExpression valueExpression, CompiledLiftedFilterExpression value, string label = null)
    {
        this.Label = label;
        this.ValueExpression = valueExpression ?? throw new ArgumentNullException(nameof(valueExpression));
        this.Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Label { get; }

    public FlareExpression ValueExpression { get; }

    public CompiledLiftedFilterExpression Value { get; }

    /// <summary>
    /// The index is zero-based: index 2 with no label gives "(Column 3)".
    /// </summary>
    public string LabelOrDefault(int index) =>
        this.Label ?? $"(Column {index + 1})";
}
